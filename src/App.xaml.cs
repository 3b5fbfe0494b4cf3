using System.Windows;

namespace CalvaVan
{
    /// <summary>
    /// App.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Every window and user control gets the language texts of its named elements when it
        /// loads.
        /// </summary>
        static App()
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.UserControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            Translate.ApplyByName((FrameworkElement)sender);
        }
    }
}

// The namespace that DeviceViewDpGsm.xaml.cs imports; the .sdc files are (de)serialised with ServiceStack.Text
// (Helper.SaveConfig/LoadConfig), so it holds no type of its own.
namespace CalvaVan.Json
{
}

// Stand-in for the maker's resource class IDEA.TestExecutive.Properties.Resource: status texts.
namespace IDEA.TestExecutive.Properties;

public static class Resource
{
    public static string ModelInvalid => "The scanned unit is not valid for the loaded model. Scan it again.";
    public static string BarcodeInvalid => "Invalid barcode";
    public static string BarcodeChangingModel => "Changing model...";
}

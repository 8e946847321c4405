// Stand-in for the resource designer assembly that .NET for Android generates with aapt2 from the app's
// resources (_Microsoft.Android.Resource.Designer): the ids of the resources shipped under
// 001_PelrevioApp/src/Platforms/Android/Resources. The app's Resource class derives from it. The numbers are
// those written literally in the Android code: layouts are 0x7f0c...., view ids 0x7f09.....
namespace _Microsoft.Android.Resource.Designer
{
    public partial class ResourceConstant
    {
        public partial class Id
        {
            // layout/autofill_dataset_item.xml
            public const int autofillItemDescription = 2131296348; // 0x7f09005c
            public const int autofillItemUsername = 2131296349;    // 0x7f09005d
            // layout/dataset_selected.xml
            public const int datasetSelectedUsername = 2131296447; // 0x7f0900bf
        }

        public partial class Layout
        {
            public const int autofill_dataset_item = 2131492892;   // 0x7f0c001c
            public const int autofill_header = 2131492893;         // 0x7f0c001d
            public const int dataset_selected = 2131492915;        // 0x7f0c0033
        }

        public partial class Style
        {
            public const int MainTheme = 2131820800;               // 0x7f110100, values/styles.xml
        }

        public partial class Xml
        {
            public const int autofillservice = 2132082688;         // 0x7f150000, xml/autofillservice.xml
        }
    }
}

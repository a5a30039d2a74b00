/*
 * Code-behind for a XAML page whose constructor only builds the compiled layout and adds no other
 * logic.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace UWB.LE.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BleListViewPage : ContentPage
    {
        public BleListViewPage()
        {
            InitializeComponent();
        }
    }
}

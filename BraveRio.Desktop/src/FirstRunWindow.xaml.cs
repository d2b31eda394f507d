/*
 * Dialog window for first-run setup: it hands the two password boxes to FirstRunViewModel.Create
 * and closes with a true result once a session exists.
 */
using System.Windows;
using Braverio.Identity;

namespace BraveRio.Desktop;

public partial class FirstRunWindow : Window
{
    private readonly FirstRunViewModel viewModel;

    public UserSession? Session => viewModel.Session;

    public FirstRunWindow(IIdentityService identity)
    {
        InitializeComponent();
        viewModel = new FirstRunViewModel(identity);
        DataContext = viewModel;
        RefreshBrandImage();
    }

    private void RefreshBrandImage()
    {
        BrandImage.Source = BrandImageLoader.Load();
        BrandImage.Height = 142;
    }

    private void CreateClick(object sender, RoutedEventArgs e)
    {
        if (viewModel.Create(Password.Password, Confirmation.Password))
        {
            // The password boxes are cleared only on success; after a failure they keep their
            // input so it can be corrected.
            Password.Clear();
            Confirmation.Clear();
            DialogResult = true;
            Close();
        }
    }
}

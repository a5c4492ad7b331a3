namespace _raltaVan;

public partial class WebViewContent : ContentPage
{
    WebView webView;

    /// <summary>
    /// Opens the member site at the given address, usually a single sign-on link.
    /// </summary>
    public WebViewContent(string url)
    {
        InitializeComponent();
        webView = new WebView { Source = url };
        webView.Navigated += OnNavigated;
        Content = webView;
    }

    /// <summary>
    /// Once the site has loaded, the loading overlay pushed over this page is closed.
    /// </summary>
    private async void OnNavigated(object sender, WebNavigatedEventArgs e)
    {
        if (Navigation.ModalStack.Count > 0)
        {
            await Navigation.PopModalAsync(false);
        }
    }
}

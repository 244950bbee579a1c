namespace HipaaTranslator.App;

/// <summary>
/// Shown while the app starts, then replaced by the main page as the navigation root.
/// </summary>
public partial class SplashPage : ContentPage
{
    private readonly MainPage _mainPage;
    private bool _handedOver;

    public SplashPage(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_handedOver)
        {
            return;
        }

        _handedOver = true;
        await Task.Delay(600);
        // A deep link may already have pushed a page above this one, so the splash is removed
        // from under it rather than popped.
        Navigation.InsertPageBefore(_mainPage, this);
        Navigation.RemovePage(this);
    }
}

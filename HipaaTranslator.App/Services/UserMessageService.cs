/*
 * Shows one fixed error alert with an OK button on the given page, revealing no details of the
 * failure.
 */
namespace HipaaTranslator.App.Services;

public sealed class UserMessageService : IUserMessageService
{
    private const string GenericMessage = "Error occured and has been logged, please try again";

    public Task ShowLoggedErrorAsync(Page page) =>
        page.DisplayAlert("Error", GenericMessage, "OK");
}

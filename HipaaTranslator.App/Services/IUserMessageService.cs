/*
 * Contract for showing the user a message about a logged error.
 */
namespace HipaaTranslator.App.Services;

public interface IUserMessageService
{
    Task ShowLoggedErrorAsync(Microsoft.Maui.Controls.Page page);
}

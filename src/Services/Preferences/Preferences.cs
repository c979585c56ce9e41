/*
 * Declares three empty preference service interfaces, each with one empty class implementing it.
 */
namespace act.web.api.Services.Preferences
{
    public interface IUserPreferencesService { }
    public class UserPreferencesService : IUserPreferencesService { }
    public interface ISalutationPreferenceService { }
    public class SalutationPreferenceService : ISalutationPreferenceService { }
    public interface ITaskPreferencesService { }
    public class TaskPreferencesService : ITaskPreferencesService { }
}

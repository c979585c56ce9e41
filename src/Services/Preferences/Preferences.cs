namespace act.web.api.Services.Preferences
{
    // Registered for the hosted API; no line calls a member of them yet.
    public interface IUserPreferencesService { }
    public class UserPreferencesService : IUserPreferencesService { }
    public interface ISalutationPreferenceService { }
    public class SalutationPreferenceService : ISalutationPreferenceService { }
    public interface ITaskPreferencesService { }
    public class TaskPreferencesService : ITaskPreferencesService { }
}

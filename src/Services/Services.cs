/*
 * Declares 27 empty service interfaces, each paired with one empty class implementing it; none of
 * them adds a member.
 */
namespace act.web.api.Services
{
    public interface IAccessorService { }
    public class AccessorService : IAccessorService { }
    public interface IActivityService { }
    public class ActivityService : IActivityService { }
    public interface IAnalyticService { }
    public class AnalyticService : IAnalyticService { }
    public interface IActivityTypesService { }
    public class ActivityTypesService : IActivityTypesService { }
    public interface ICalendarService { }
    public class CalendarService : ICalendarService { }
    public interface ICompaniesService { }
    public class CompaniesService : ICompaniesService { }
    public interface IContactsService { }
    public class ContactsService : IContactsService { }
    public interface ICustomEntityService { }
    public class CustomEntityService : ICustomEntityService { }
    public interface IDatabaseService { }
    public class DatabaseService : IDatabaseService { }
    public interface IDocumentTypesService { }
    public class DocumentTypesService : IDocumentTypesService { }
    public interface IGeographicService { }
    public class GeographicService : IGeographicService { }
    public interface IGroupService { }
    public class GroupService : IGroupService { }
    public interface IHistoryService { }
    public class HistoryService : IHistoryService { }
    public interface IHistoryTypesService { }
    public class HistoryTypesService : IHistoryTypesService { }
    public interface IMarketingAutomation { }
    public class MarketingAutomation : IMarketingAutomation { }
    public interface IMetadataService { }
    public class MetadataService : IMetadataService { }
    public interface INotesService { }
    public class NotesService : INotesService { }
    public interface IOpportunitiesService { }
    public class OpportunitiesService : IOpportunitiesService { }
    public interface IProductsService { }
    public class ProductsService : IProductsService { }
    public interface ISearchService { }
    public class SearchService : ISearchService { }
    public interface ISupplementalFileService { }
    public class SupplementalFileService : ISupplementalFileService { }
    public interface ISystemService { }
    public class SystemService : ISystemService { }
    public interface ITaskTypesService { }
    public class TaskTypesService : ITaskTypesService { }
    public interface IUserService { }
    public class UserService : IUserService { }
    public interface IWebhooksService { }
    public class WebhooksService : IWebhooksService { }
    public interface ITeamsService { }
    public class TeamsService : ITeamsService { }
    public interface IConfigurationService { }
    public class ConfigurationService : IConfigurationService { }
}

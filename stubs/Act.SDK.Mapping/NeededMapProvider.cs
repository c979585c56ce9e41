// Stand-in for the SDK's map provider (not served here): nothing calls a member of it.
using System.Reflection;

namespace Act.SDK.Mapping
{
    public interface INeededMapProvider
    {
    }

    public class NeededMapProvider : INeededMapProvider
    {
        public NeededMapProvider(Assembly assembly)
        {
        }
    }
}

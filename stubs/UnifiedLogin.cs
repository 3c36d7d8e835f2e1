// Stand-in for the HP sign-in service (IXVEVO.UnifiedLogin): the user is signed in as the value of OMEN_SIGNED_IN_USER
// when it is set, and the avatar host comes from OMEN_AVATAR_HOST_URL.
namespace IXVEVO.UnifiedLogin.Utilities
{
    using System;
    using System.Linq;
    using System.Reflection;

    public static class LoginUtilities
    {
        public static string UserId => Environment.GetEnvironmentVariable("OMEN_SIGNED_IN_USER");

        public static bool IsSignedIn => !string.IsNullOrEmpty(UserId);

        public static string LoginSecC()
        {
            return UserId;
        }
    }

    public class HPIDClientConfig
    {
        public HPIDClientConfig(string loginSecret, bool isProduction)
        {
        }

        public void GetAvatarImageMetadata()
        {
            AvatarImageMetadataList.Instance.HostUrl = Environment.GetEnvironmentVariable("OMEN_AVATAR_HOST_URL");
        }
    }

    public class AvatarImageMetadataList
    {
        public static AvatarImageMetadataList Instance { get; } = new AvatarImageMetadataList();

        public string HostUrl { get; set; }
    }

    public class FileUtils
    {
        public bool ResourceExists(string path, string assemblyName)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.GetName().Name == assemblyName);
            return assembly != null && assembly.GetManifestResourceNames().Any(name => name.EndsWith(path.Replace('/', '.'), StringComparison.OrdinalIgnoreCase));
        }
    }
}

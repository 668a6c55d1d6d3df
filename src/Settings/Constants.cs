/*
 * Shared fixed strings for the extension: where workspaces are created, the sign-in client and
 * realm, and the names of the Git and extension ignore files.
 */
namespace WellaVik.Settings
{
    public class Constants
    {
        public static readonly string CreateWorkspaceLink =
            "https://ai.lanvifen.example/workspaces?create=workspace";

        public static readonly string ClientId = "YOUR_CLIENT_ID";
        public static readonly string GithubRealm = "lanvifen-freemium";
        public static readonly string GitIgnoreFileName = ".gitignore";
        public static readonly string LanviFenIgnoreFileName = ".lanvifenignore";

        public Constants()
        {
        }
    }
}

/*
 * Numeric command, menu, group and bitmap IDs that pair with the GUIDs in PackageGuids to form
 * CommandIDs, so their values have to agree with the command table.
 */
namespace WellaVik
{
    /// <summary>
    /// Helper class that exposes all IDs used across VS Package.
    /// </summary>
    internal sealed class PackageIds
    {
        public const int MainToolWindowCommandId = 0x0100;
        public const int SubMenu = 0x1001;
        public const int SubMenuGroup = 0x1000;
        public const int LanviFenMenuGroup = 0x1020;

        public const int bmpPic1 = 1;
        public const int bmpPic2 = 2;
        public const int bmpPicSearch = 3;
        public const int bmpPicX = 4;
        public const int bmpPicArrows = 5;
        public const int bmpPicStrikethrough = 6;

        /// <summary>
        /// OR-ing with LanviFenMenuGroup 0x1020 keeps its bits and sets the low ones:
        /// DocumentCodeCommand is 0x1021, ExplainCodeCommand 0x1022, SelectQuickCommandsCommand
        /// 0x1023, RefactorCodeCommand 0x1024 and SmellCodeCommand 0x1025.
        /// </summary>
        public const int DocumentCodeCommand = LanviFenMenuGroup | 0x0001;
        public const int ExplainCodeCommand = LanviFenMenuGroup | 0x0002;
        public const int RefactorCodeCommand = LanviFenMenuGroup | 0x0004;
        public const int SmellCodeCommand = LanviFenMenuGroup | 0x0005;
        /// <summary>
        /// This reuses 0x0100, the same number as MainToolWindowCommandId, so the two commands stay
        /// distinct only when each is paired with a different command-set GUID.
        /// </summary>
        public const int AddTestsToCodeCommand = MainToolWindowCommandId;
        public const int SelectQuickCommandsCommand = LanviFenMenuGroup | 0x0003;
    }
}

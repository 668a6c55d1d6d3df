/*
 * Checks that loading the package with a solution open registers the menu commands and creates the
 * shared singletons. Each command is identified by a command-set GUID and a numeric ID. Each
 * service is checked only through its static Instance being non-null after load.
 */
using System;
using WellaVik.Handlers;
using WellaVik.Helpers;
using WellaVik.Managers;
using WellaVik.Options;
using WellaVik.SystemFiles;
using Xunit;

namespace WellaVik.Tests
{
    [Collection("IDE")]
    public class PackageTests
    {
        private readonly IdeFixture _ide;

        public PackageTests(IdeFixture ide) { _ide = ide; }

        [Fact]
        public void LoadingWithASolutionOpenRegistersTheCommandsAndStartsTheSharedServices()
        {
            // The command sets and IDs of VSCommandTable.vsct.
            Assert.True(_ide.Host.IsCommandRegistered(new Guid("af2b2a4b-6797-41f5-b4e1-7e92d709f39a"), 0x0100));
            Assert.True(_ide.Host.IsCommandRegistered(new Guid("0b7d90d8-433a-4533-86f1-b2300d0065c9"), 0x1021));
            Assert.True(_ide.Host.IsCommandRegistered(new Guid("efc347dd-6699-44b6-bb40-e6dbb4c9128f"), 0x1022));
            Assert.True(_ide.Host.IsCommandRegistered(new Guid("78d225b7-6cfd-48d3-ac54-8d95b834c461"), 0x1023));
            Assert.True(_ide.Host.IsCommandRegistered(new Guid("6c862193-03e3-4574-bd0f-c4d40895e2b0"), 0x1024));
            Assert.True(_ide.Host.IsCommandRegistered(new Guid("00ae55e5-114c-405a-bce4-4bcb1be9f66d"), 0x1025));
            // This repeats ID 0x0100 from the first check under a different set, so a command is
            // found only by the GUID and ID together.
            Assert.True(_ide.Host.IsCommandRegistered(new Guid("0b02140e-a430-4d35-a6a3-f94660641afb"), 0x0100));

            // Only non-null Instance values are checked here, so a service that was created but
            // failed later still passes.
            Assert.NotNull(ProjectHelper.Instance);
            Assert.NotNull(ExtensionOptionsService.Instance);
            Assert.NotNull(ToastNotificationManager.Instance);
            Assert.NotNull(CodeInsertionHandler.Instance);
            Assert.NotNull(PasteHandler.Instance);
            Assert.NotNull(SolutionFiles.Instance);
            Assert.NotNull(FileEventsHandler.Instance);
        }
    }
}

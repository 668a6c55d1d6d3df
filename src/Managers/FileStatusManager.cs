/*
 * Shows the indexing status of a solution file as an icon on its item in the Visual Studio
 * hierarchy. UpdateFileStatus resolves a file path through the DTE solution to a project hierarchy
 * and an item id. UpdateOverlayIconAndTooltip then maps the status to a known image moniker and
 * writes it into the item's icon moniker properties. Both methods must run on the UI thread and
 * throw otherwise.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WellaVik.Helpers;

namespace WellaVik.Managers
{
    public static class FileStatusManager
    {
        /// <summary>
        /// Each of the four IndexingStatus values listed here has a moniker. A status missing from
        /// this table, or from StatusTooltips, leaves the item unchanged.
        /// </summary>
        private static readonly Dictionary<IndexingStatus, ImageMoniker> StatusIconMonikers = new Dictionary<IndexingStatus, ImageMoniker>
        {
            { IndexingStatus.NotIndexed, KnownMonikers.StatusInformation },
            { IndexingStatus.Processing, KnownMonikers.StatusRunning },
            { IndexingStatus.Indexed, KnownMonikers.StatusOKNew },
            { IndexingStatus.Error, KnownMonikers.StatusError }
        };

        /// <summary>
        /// Tooltip text per status. It is looked up alongside the icon, and both lookups must
        /// succeed for the update to go on.
        /// </summary>
        private static readonly Dictionary<IndexingStatus, string> StatusTooltips = new Dictionary<IndexingStatus, string>
        {
            { IndexingStatus.NotIndexed, "Not Indexed" },
            { IndexingStatus.Processing, "Processing..." },
            { IndexingStatus.Indexed, "Indexed" },
            { IndexingStatus.Error, "Error while indexing" }
        };

        private static void UpdateOverlayIconAndTooltip(IVsHierarchy hierarchy, uint itemId, IndexingStatus status)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateOverlayIconAndTooltip));

            if (StatusIconMonikers.TryGetValue(status, out var iconMoniker) &&
                StatusTooltips.TryGetValue(status, out var tooltipText))
            {
                // Hierarchies that do not implement IVsUIHierarchy are skipped, and so is the case
                // where the image service cannot be obtained.
                if (hierarchy is IVsUIHierarchy uiHierarchy)
                {
                    var imageService = Package.GetGlobalService(typeof(SVsImageService)) as IVsImageService2;
                    if (imageService != null)
                    {
                        // Requests a 16 by 16 WPF image. StructSize must hold the marshalled size
                        // of the struct for the interop call to read it.
                        var imageAttributes = new ImageAttributes
                        {
                            StructSize = Marshal.SizeOf(typeof(ImageAttributes)),
                            ImageType = (uint)_UIImageType.IT_ImageList,
                            Format = (uint)_UIDataFormat.DF_WPF,
                            LogicalHeight = 16,
                            LogicalWidth = 16
                        };

                        IVsUIObject iconImage = imageService.GetImage(iconMoniker, imageAttributes);
                        // The fetched image serves only as a check that the moniker resolves; the
                        // properties set below carry just the moniker's Guid and Id.
                        if (iconImage != null)
                        {
                            // The icon is set by its moniker; VSHPROPID_IconIndex takes an index
                            // into the hierarchy's own image list, not an image.
                            uiHierarchy.SetProperty(itemId, (int)__VSHPROPID8.VSHPROPID_IconMonikerGuid, iconMoniker.Guid);
                            uiHierarchy.SetProperty(itemId, (int)__VSHPROPID8.VSHPROPID_IconMonikerId, iconMoniker.Id);
                        }
                    }
                }
            }
        }

        public static void UpdateFileStatus(string filePath, IndexingStatus status)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateFileStatus));

            var solution = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution;
            if (solution == null)
            {
                // A missing solution service is treated as an error, unlike a file that cannot be
                // found, which is silently ignored.
                throw new InvalidOperationException("Unable to retrieve the solution.");
            }

            // Resolves the file to its project, the project's unique name to a hierarchy and then
            // the path to an item id; if any lookup fails the update does nothing.
            var projectItem = DTEHelper.GetDTE()?.Solution.FindProjectItem(filePath);
            if (projectItem != null &&
                solution.GetProjectOfUniqueName(projectItem.ContainingProject.UniqueName, out var hierarchy) == VSConstants.S_OK && hierarchy != null &&
                hierarchy.ParseCanonicalName(filePath, out var itemId) == VSConstants.S_OK)
            {
                UpdateOverlayIconAndTooltip(hierarchy, itemId, status);
            }
        }
    }
}

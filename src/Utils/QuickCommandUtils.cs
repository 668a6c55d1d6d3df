/*
 * Decides whether a quick command has its inputs. A command without a ReturnType needs arguments,
 * and one flagged UseSelectedCode needs selected code; a null flag counts as false.
 */
using WellaVik.Models;

namespace WellaVik.Utils
{
    public static class QuickCommandUtils
    {
        public static bool CanRunCommand(QuickCommand quickCommand, string selectedCode, string arguments)
        {
            if (quickCommand.ReturnType == null && string.IsNullOrEmpty(arguments))
                return false;

            if (quickCommand.UseSelectedCode.GetValueOrDefault() && string.IsNullOrEmpty(selectedCode))
                return false;

            return true;
        }
    }
}

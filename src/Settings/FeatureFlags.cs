/*
 * Fixed switches; projectUnderstanding is always false because nothing assigns it.
 */
namespace WellaVik.Settings
{
    public class FeatureFlags
    {
        public readonly bool projectUnderstanding;
        public readonly bool copyCode = true;
        public readonly bool injectCode = true;
        public readonly bool newFile = true;
    }
}

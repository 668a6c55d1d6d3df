/*
 * Callback signature reporting progress as a current step out of totalSteps.
 */
namespace WellaVik.Handlers
{
    public delegate void ProgressReporterHandler(int totalSteps, int currentStep);
}

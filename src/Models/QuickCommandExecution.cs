namespace WellaVik.Models
{
    /// <summary>
    /// The result of one custom input or step, stored under its slug. JSON goes through
    /// QuickCommandExecutionConverter, which picks the subclass from the keys present.
    /// </summary>
    public abstract class QuickCommandExecution
    {
    }
}

/*
 * Lists the three kinds of setup operation: install, repair and remove.
 */
namespace SolvaTec.Setup
{
    public enum InstallOperation
    {
        Install,
        Repair,
        Remove
    }
}

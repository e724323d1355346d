/*
 * Holds an empty class whose Execute method does no work.
 */
namespace ObleNo.UI;

public class _Imports
{
    protected void Execute()
    {
    }
}

/*
 * Declares three answers; Yes is value zero and therefore the default.
 */
namespace ElbeBex.UI;

public enum Answer
{
    Yes,
    No,
    Cancel
}

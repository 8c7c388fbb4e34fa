/*
 * Declares an empty Enums class with no members.
 */
namespace OperationControl.Models
{
    public class Enums
    {
    }
}

/*
 * Declares an internal class with no fields or methods of its own.
 */
namespace App.Sync
{
    internal class ResultFactory
    {
    }
}

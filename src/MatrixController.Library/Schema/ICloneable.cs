/*
 * Declares an empty internal generic class that has no members.
 */
namespace MatrixController.Library.Schema
{


    internal class ICloneable<T>
    {
    }
}

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Operation handed to <see cref="IBatch"/>.
    /// </summary>
    public class Operation
    {
    }

    /// <summary>
    /// Move operation handed to <see cref="IBatch.MoveAsync"/>.
    /// </summary>
    public class MoveOperation : Operation
    {
    }
}

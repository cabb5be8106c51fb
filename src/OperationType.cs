namespace EasyImages
{
    /// <summary>
    /// The operations that ImageManipulator.Operation applies to two pictures.
    /// </summary>
    public enum OperationType
    {
        Subtract
    }
}

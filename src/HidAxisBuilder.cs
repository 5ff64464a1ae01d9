internal abstract class ControllerMapping {

    /// <summary>
    /// Items must all be added before Finish, which fixes them for reading.
    /// </summary>
    public abstract void AddAxis(ScaledAxisItem item);

    // Finish and optimize for reading
    public abstract void Finish();

}

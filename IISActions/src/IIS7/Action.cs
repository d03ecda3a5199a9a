namespace IIS.Actions.IIS7
{
    /// <summary>
    /// The select action to be performed on the application pool.
    /// </summary>
    public enum Action
    {
        /// <summary>
        /// Starts the application pool.
        /// </summary>
        Start,
        /// <summary>
        /// Stops the application pool.
        /// </summary>
        Stop,
        /// <summary>
        /// Restarts the application pool.
        /// </summary>
        Recycle
    }
}

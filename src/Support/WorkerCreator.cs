namespace Brimerel.MIP.Reader.Simulator.Support
{
    #region Using Directives

    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Work item worker delegate.
    /// </summary>
    /// <typeparam name="TArgs">Arguments type.</typeparam>
    /// <param name="state">Work state.</param>
    /// <returns>Work status enumerable.</returns>
    public delegate IEnumerable<WorkStatus> WorkerCreator<TArgs>(WorkState<TArgs> state);
}

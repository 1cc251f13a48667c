namespace Brimerel.MIP.Reader.Simulator.Support
{
    #region Using Directives

    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Delegate to generate tasks.
    /// </summary>
    /// <typeparam name="TArgs">Arguments type.</typeparam>
    /// <param name="state">Work state.</param>
    /// <param name="context">Parent context.</param>
    /// <param name="args">Arguments.</param>
    /// <returns>Work status enumerable.</returns>
    public delegate IEnumerable<WorkStatus> TaskCreator<TArgs>(WorkState<TArgs> state, object context, object args);
}

namespace Brimerel.MIP.Reader.Simulator

{
    /// <summary>
    /// This class serves as the ability to cancel certain actions. This will prevent
    /// the accidental changes of actions as compared to modified arguments.
    /// </summary>
    public class OperationCancellationToken
    {
        public OperationCancellationToken() : this(false)
        {
        }

        public OperationCancellationToken(bool cancel)
        {
            Cancel = cancel;
        }

        public bool Cancel
        {
            get;
            set;
        }
    }
}

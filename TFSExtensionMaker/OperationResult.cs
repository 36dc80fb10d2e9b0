/*
 * Carries an operation's outcome: an ExtMakerResult code, an optional message and an arbitrary tag
 * that the one-argument constructor leaves null.
 */
namespace TFSExtensionMaker
{
    public class OperationResult
    {
        public OperationResult(ExtMakerResult result) : this(result, null)
        {

        }

        public OperationResult(ExtMakerResult result, object tag)
        {
            Result = result;
            Tag = tag;
        }

        public ExtMakerResult Result { get; set; }
        public string Message { get; set; }
        public object Tag { get; set; }
    }
}

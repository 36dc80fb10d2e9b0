/*
 * Declares the extension kinds that --exttype maps to and the result codes that OperationResult
 * carries.
 */
namespace TFSExtensionMaker
{
    public enum ExtensionType
    {
        DefaultExtension = 1,
        ProjectFeatExtension = 2,
        UserFeatExtension = 4,
    }

    public enum ExtMakerResult
    {
        Success = 1,
        Failed = 2,
        ExtensionAlreadyExists = 3
    }
}

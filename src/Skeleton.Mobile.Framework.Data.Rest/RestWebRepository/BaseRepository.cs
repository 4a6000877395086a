/*
 * Declares an interface with one read-write string property named _REST_.
 */
namespace Skeleton.Mobile.Framework.Data.Rest.RestWebRepository
{
    public interface IRest
    {
        string _REST_ { get; set; }
    }

}

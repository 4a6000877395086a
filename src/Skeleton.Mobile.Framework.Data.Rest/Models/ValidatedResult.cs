/*
 * Holds a typed Data payload with a success flag, a message and validation messages;
 * SkeletonRestManager returns Data only when IsSuccess is true.
 */
namespace Skeleton.Mobile.Framework.Data.Rest.Models
{
    public class ValidatedResult<T>
    {
        public bool IsSuccess { get; set; }  

        public string Message { get; set; }

        public T Data { get; set; }

        public Data.Models.ValidateMessage[] ValidationMessages { get; set; }

        public object[] Actions { get; set; }

    }
}

/*
 * Maps the wire strings CREATE, UPDATE and DELETE to RmpOperation values; anything else, including
 * null or other casing such as "create", gives Undefined.
 */
namespace GarmeDor.models
{
    public static class RmpOperationExt
    {
        public static RmpOperation ToOperation(this string value)
        {
            if (value!=null)
            {
                switch(value)
                {
                    case "CREATE":return RmpOperation.Create;
                    case "UPDATE":return RmpOperation.Update;
                    case "DELETE":return RmpOperation.Delete;
                }
            }
            return RmpOperation.Undefined;
        }
    }
}

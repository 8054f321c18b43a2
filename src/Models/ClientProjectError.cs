/*
 * Pairs a field's description with the error message reported for that field.
 */
namespace PelsaRel.Models
{
    public class ClientProjectError
    {
        public string FieldDescription;
        public string ErrorDescription;

        public ClientProjectError(string field, string error)
        {
            FieldDescription = field;
            ErrorDescription = error;
        }
    }
}

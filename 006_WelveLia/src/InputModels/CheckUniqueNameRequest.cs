/*
 * Request asking whether a field name is unique within the process template with the given integer
 * Id.
 */
namespace WelveLia.InputModels
{
    public class CheckUniqueNameRequest
    {
        public int ProcessTemplateId { get; set; }
        public string FieldName { get; set; }
    }
}

/*
 * Keyed row storing a secret key, marked as password data, together with its salt.
 */
namespace WelveLia.Domain.Core.Security.Entities
{
    public class CredentialInfo
    {
        [Key]
        public int Id { get; set; }

        [DataType(DataType.Password)]
        public string? SecretKey { get; set; }

        public string? Salt { get; set; }

    }
}

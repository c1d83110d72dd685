/*
 * Carries an AI provider name and its credentials string as two plain properties.
 */
namespace GalneZo.Common.Models
{
    public class AICredentials
    {
        public string Provider { get; set; }
        public string Credentials { get; set; }
    }
}

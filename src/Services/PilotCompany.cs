/*
 * Holds a company record's id, name and role, with the role defaulting to "user".
 */
using System.Security.Cryptography;

namespace JalraVex.Services
{
    public sealed class PilotCompany
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Role { get; set; } = "user";
    }
}

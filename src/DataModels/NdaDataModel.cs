/*
 * Holds a name and an email address entered together.
 */
namespace Common.Installer.Core.DataModels
{
    public class NdaDataModel
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }
}

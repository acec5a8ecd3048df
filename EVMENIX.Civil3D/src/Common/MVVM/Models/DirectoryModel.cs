/*
 * Holds a default directory path and a user-selected one as plain strings.
 */
namespace EVMENIX.Civil3D.Common.MVVM.Models
{
    internal class DirectoryModel
    {
        public string DefaultDirectory { get; set; }
        public string SelectedDirectory { get; set; }

        public DirectoryModel()
        {
        }
    }
}

/*
 * Plain settable record that names a target by module number, login, display id, display name and
 * code.
 */
namespace MelraVik.Play.Models
{
    public class ArrivalsTarget
    {
        public int ModuleId { get; set; }
        public string Login { get; set; }
        public string DisplayId { get; set; }
        public string DisplayName { get; set; }
        public string Code { get; set; }
    }
}

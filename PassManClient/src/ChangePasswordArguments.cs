/*
 * Plain holder for an old and a new password value.
 */
namespace PassMan.Client
{
    public class ChangePasswordArguments
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }
}

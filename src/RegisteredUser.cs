/*
 * Data holder linking a user name and id with a hashed password.
 */
namespace Server;

public class RegisteredUser
{
    public string UserName;
    public long UserId;
    public string HashedPassword;
}

/*
 * Declares an empty class with no members, state or behavior.
 */
namespace QuameNia
{
    public class NotificationHub
    {
    }
}

/*
 * Shapes of the login reply (a token plus the user's name) and of replies that carry only a
 * message.
 */
namespace SmartClassroom.Display.Models;

public sealed class LoginResponse
{
    public string Token { get; set; } = string.Empty;

    public UserDto User { get; set; } = new();
}

public sealed class UserDto
{
    public string Name { get; set; } = string.Empty;
}

public sealed class MessageResponse
{
    public string Message { get; set; } = string.Empty;
}

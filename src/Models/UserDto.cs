namespace AlbeZo.Windows.Models;

public sealed class UserDto
{
    public string Phone { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
}

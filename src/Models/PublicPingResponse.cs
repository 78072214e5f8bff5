namespace AlbeZo.Windows.Models;

public sealed class PublicPingResponse
{
}

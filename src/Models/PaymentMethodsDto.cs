namespace AlbeZo.Windows.Models;

public sealed class PaymentMethodsDto
{
    public string? TelegramBotUsername { get; set; }
}

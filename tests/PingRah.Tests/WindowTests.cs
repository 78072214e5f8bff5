using System.Text.RegularExpressions;
using AlbeZo.Windows.Models;
using AlbeZo.Windows.ViewModels;
using Xunit;

namespace PingRah.Tests;

public sealed class WindowTests
{
    /// <summary>
    /// WPF doesn't run here and a binding to a missing member fails silently, so the window's
    /// bindings are read from its XAML: each names a public member of MainViewModel (of
    /// SupportTicketDto in the ticket list), and a TwoWay one a public setter.
    /// </summary>
    [Fact]
    public void EveryBindingOfTheWindowNamesAPublicMemberOfItsSource()
    {
        var xaml = File.ReadAllText(Path.Combine(Harness.Root, "src", "MainWindow.xaml"));
        var template = (Start: xaml.IndexOf("<DataTemplate>"), End: xaml.IndexOf("</DataTemplate>"));

        foreach (Match binding in Regex.Matches(xaml, @"\{Binding (\w+)([^}]*)\}"))
        {
            var source = binding.Index > template.Start && binding.Index < template.End ? typeof(SupportTicketDto) : typeof(MainViewModel);
            var property = source.GetProperty(binding.Groups[1].Value);
            Assert.True(property is not null, binding.Value);
            Assert.True(!binding.Groups[2].Value.Contains("TwoWay") || property.SetMethod?.IsPublic == true, binding.Value);
        }
    }
}

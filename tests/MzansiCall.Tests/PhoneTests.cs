/*
 * Exercises PhonePage with a SipService that never registered. Digits arrive through the private
 * Dial_Click handler, whose button Tag holds the digit, and through ProcessCmdKey. Both are
 * reached through reflection.
 */
using System.Reflection;
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.Views;

namespace MzansiCall.Tests;

public class PhoneTests : StorageTest
{
    private static void Dial(PhonePage page, string digit)
        => typeof(PhonePage).GetMethod("Dial_Click", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(page, new object[] { new Button { Tag = digit }, EventArgs.Empty });

    private static void Press(PhonePage page, Keys key)
    {
        // An empty Message is enough, since only the effect of the key on the page is checked.
        var message = new Message();
        typeof(PhonePage).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(page, new object[] { message, key });
    }

    private static PhonePage UnregisteredPage(SipService sip)
    {
        var page = new PhonePage();
        // Default settings and a null history page.
        page.Initialize(new AppSettings(), sip, new SettingsService(), new RingtoneService(), null);
        return page;
    }

    [Fact]
    public void The_dial_pad_and_keyboard_build_the_number_and_calling_needs_registration() => Ui.Run(() =>
    {
        using var sip = new SipService();
        using var page = UnregisteredPage(sip);
        var number = Ui.Field<Label>(page, "lblNumber");

        Dial(page, "1");
        Dial(page, "0");
        Press(page, Keys.NumPad5);
        Press(page, Keys.Multiply);
        // NumPad5 adds "5" and Multiply adds "*".
        Assert.Equal("105*", number.Text);

        Ui.Click(page, "btnDelete_Click");
        Press(page, Keys.Back);
        // The delete button and Backspace each remove one character: "105*" becomes "10".
        Assert.Equal("10", number.Text);

        Ui.Click(page, "btnCall_Click");
        // With no registration the call is refused and a hint is shown instead.
        Assert.Equal("Connect the SIP account first.", Ui.Field<Label>(page, "lblCallHint").Text);

        Press(page, Keys.Escape);
        // Escape clears the number, and the label falls back to its placeholder.
        Assert.Equal("Enter number", number.Text);
    });

    [Fact]
    public void Do_not_disturb_toggles_and_is_saved() => Ui.Run(() =>
    {
        using var sip = new SipService();
        using var page = UnregisteredPage(sip);

        Ui.Click(page, "btnDnd_Click");

        // A fresh SettingsService reads the toggle back, so it was written to storage at once.
        Assert.True(new SettingsService().Load().Calls.DoNotDisturb);
        Assert.Equal("DND ON", Ui.Field<Control>(page, "btnDnd").Text);
    });
}

/*
 * Adds, searches and deletes contacts through ContactsPage's private handlers and fields. Each
 * step is checked both in the list box and in what ContactService loads from storage.
 */
using Guna.UI2.WinForms;
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.Views;

namespace MzansiCall.Tests;

public class ContactsTests : StorageTest
{
    [Fact]
    public void Contacts_are_saved_searched_and_deleted_through_the_page() => Ui.Run(() =>
    {
        using var page = new ContactsPage();
        page.Initialize(new AppSettings());
        var list = Ui.Field<ListBox>(page, "lstContacts");

        // The second contact has no name, so its list entry is the number alone.
        foreach (var (name, number) in new[] { ("Thandi", "1001"), ("", "0825550000") })
        {
            Ui.Click(page, "btnNew_Click");
            Ui.Field<Guna2TextBox>(page, "txtName").Text = name;
            Ui.Field<Guna2TextBox>(page, "txtNumber").Text = number;
            Ui.Click(page, "btnSave_Click");
        }

        // A named entry shows as "name  •  number", and the unnamed one as its bare number.
        Assert.Equal(new[] { "0825550000", "Thandi  •  1001" }, list.Items.Cast<object>().Select(item => item.ToString()));
        Assert.Equal(2, new ContactService().Load().Count);

        // The lower-case search still finds "Thandi".
        Ui.Field<Guna2TextBox>(page, "txtSearch").Text = "thandi";
        Assert.Equal("1001", Assert.IsType<ContactEntry>(Assert.Single(list.Items.Cast<object>())).Number);

        list.SelectedIndex = 0;
        // Delete asks for confirmation, answered Yes ahead of time.
        Ui.AnswerNextDialog(DialogResult.Yes);
        Ui.Click(page, "btnDelete_Click");

        Assert.Empty(list.Items);
        // Only the deleted contact leaves storage. The list is empty because the search filter
        // still hides the other one.
        Assert.Equal("0825550000", Assert.Single(new ContactService().Load()).Number);
    });
}

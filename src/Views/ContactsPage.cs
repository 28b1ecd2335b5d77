/*
 * A WinForms page that lists contacts, filters them with a search box and edits one at a time in a
 * details card. Initialize loads the contacts from ContactService into an in-memory list. Every
 * save or delete writes the whole list back through the same service and then rebuilds the visible
 * list. _selectedContact links selection, editor, save, delete and call; null means the editor
 * holds a new, unsaved contact. The page places no call itself: it raises CallRequested with a
 * number for a listener to handle.
 */
using Guna.UI2.WinForms;
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MzansiCall.Views;

public class ContactsPage : UserControl
{
    private readonly ContactService _contactService = new();
    /// <summary>
    /// The full contact list. The list box shows a filtered, sorted view of these same objects, so
    /// saving an edit changes the entry in place.
    /// </summary>
    private readonly List<ContactEntry> _contacts = [];
    /// <summary>
    /// Null means the editor holds a new contact, so the next Save appends an entry instead of
    /// updating one.
    /// </summary>
    private ContactEntry? _selectedContact;

    private System.ComponentModel.IContainer? components;
    private Label lblTitle;
    private Label lblSubtitle;
    private Label lblContactCount;
    private Label lblListHint;
    private Label lblSelectedContact;
    private Label lblSelectedNumber;
    private Guna2TextBox txtSearch;
    private Guna2TextBox txtName;
    private Guna2TextBox txtNumber;
    private Guna2TextBox txtCompany;
    private Guna2TextBox txtNotes;
    private Guna2Button btnNew;
    private Guna2Button btnCall;
    private Guna2Button btnSave;
    private Guna2Button btnDelete;
    private ListBox lstContacts;
    private Guna2Panel pnlContactList;
    private Guna2Panel pnlDetails;

    /// <summary>
    /// The argument is the number to dial. The event is never raised for an empty or whitespace
    /// number.
    /// </summary>
    public event EventHandler<string>? CallRequested;

    public ContactsPage()
    {
        InitializeComponent();
        // Every keystroke in the search box rebuilds the visible list.
        txtSearch.TextChanged += (_, _) => RefreshContactList();
        lstContacts.SelectedIndexChanged += (_, _) => LoadSelectedContact();
        lstContacts.DoubleClick += (_, _) => CallSelectedContact();
    }

    /// <summary>
    /// Clears before adding, so calling this again replaces the contacts instead of duplicating
    /// them.
    /// </summary>
    public void Initialize(AppSettings settings)
    {
        _contacts.Clear();
        _contacts.AddRange(_contactService.Load());
        RefreshContactList();
    }

    /// <summary>
    /// Rebuilds the list box from _contacts, applying the search text and sorting by name, then
    /// number.
    /// </summary>
    private void RefreshContactList()
    {
        var query = txtSearch.Text.Trim();
        IEnumerable<ContactEntry> contacts = _contacts;

        // The match is a case-insensitive substring of name, number or company; notes are not
        // searched. For example, "ab" matches a contact named "Abby" and one at company "Lab Co".
        if (!string.IsNullOrWhiteSpace(query))
        {
            contacts = contacts.Where(c =>
                c.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                c.Number.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                c.Company.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // BeginUpdate and EndUpdate hold back repainting while every item is replaced.
        lstContacts.BeginUpdate();
        lstContacts.Items.Clear();
        foreach (var contact in contacts.OrderBy(c => c.Name).ThenBy(c => c.Number))
            lstContacts.Items.Add(contact);
        lstContacts.EndUpdate();

        // The count is of all contacts, not the filtered ones: 1 gives "1 contact" and 0 or 2 give
        // "0 contacts" or "2 contacts".
        lblContactCount.Text = $"{_contacts.Count} contact{(_contacts.Count == 1 ? "" : "s")}";
        // The hint uses the filtered count, so a search with no matches shows the empty-list text
        // even when contacts exist.
        lblListHint.Text = lstContacts.Items.Count == 0
            ? "No contacts yet. Click + New Contact to add one."
            : "Double-click a contact to prepare a call.";
    }

    private void LoadSelectedContact()
    {
        // An empty selection, such as the one a refresh causes, leaves the editor and the contact
        // it shows as they were, so Save still updates that contact.
        if (lstContacts.SelectedItem is not ContactEntry selected) return;
        _selectedContact = selected;

        txtName.Text = _selectedContact.Name;
        txtNumber.Text = _selectedContact.Number;
        txtCompany.Text = _selectedContact.Company;
        txtNotes.Text = _selectedContact.Notes;
        // The heading falls back to the number when the name is blank.
        lblSelectedContact.Text = string.IsNullOrWhiteSpace(_selectedContact.Name)
            ? _selectedContact.Number
            : _selectedContact.Name;
        lblSelectedNumber.Text = _selectedContact.Number;
    }

    private void btnNew_Click(object? sender, EventArgs e)
    {
        _selectedContact = null;
        txtName.Clear();
        txtNumber.Clear();
        txtCompany.Clear();
        txtNotes.Clear();
        lblSelectedContact.Text = "New Contact";
        lblSelectedNumber.Text = "Enter contact details";
        txtName.Focus();
    }

    /// <summary>
    /// Only the trimmed number is required; name, company and notes may be empty.
    /// </summary>
    private void btnSave_Click(object? sender, EventArgs e)
    {
        var number = txtNumber.Text.Trim();
        if (string.IsNullOrWhiteSpace(number))
        {
            MessageBox.Show(this, "Please enter a phone number.", "MzansiCall", MessageBoxButtons.OK, MessageBoxIcon.Information);
            txtNumber.Focus();
            return;
        }

        // With no contact selected, a new entry is appended before its fields are filled.
        if (_selectedContact is null)
        {
            _selectedContact = new ContactEntry();
            _contacts.Add(_selectedContact);
        }

        _selectedContact.Name = txtName.Text.Trim();
        _selectedContact.Number = number;
        _selectedContact.Company = txtCompany.Text.Trim();
        _selectedContact.Notes = txtNotes.Text.Trim();

        _contactService.Save(_contacts);
        var savedId = _selectedContact.Id;
        RefreshContactList();

        // Reselecting by Id reloads the editor. If the search text hides the saved contact,
        // nothing is selected and the editor keeps it.
        for (var i = 0; i < lstContacts.Items.Count; i++)
        {
            if (lstContacts.Items[i] is ContactEntry item && item.Id == savedId)
            {
                lstContacts.SelectedIndex = i;
                break;
            }
        }
    }

    private void btnDelete_Click(object? sender, EventArgs e)
    {
        if (_selectedContact is null) return;
        if (MessageBox.Show(this, "Delete this contact?", "MzansiCall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Removes every entry with the selected contact's Id, then persists the list before the
        // editor is cleared.
        _contacts.RemoveAll(c => c.Id == _selectedContact.Id);
        _contactService.Save(_contacts);
        _selectedContact = null;
        txtName.Clear();
        txtNumber.Clear();
        txtCompany.Clear();
        txtNotes.Clear();
        lblSelectedContact.Text = "Contact details";
        lblSelectedNumber.Text = "Select a contact";
        RefreshContactList();
    }

    private void btnCall_Click(object? sender, EventArgs e)
    {
        CallSelectedContact();
    }

    private void CallSelectedContact()
    {
        // The selected contact's stored number wins over the text box. Unsaved edits to a selected
        // contact's number are therefore not dialled, and the typed number is used only for a new
        // contact.
        var number = _selectedContact?.Number ?? txtNumber.Text.Trim();
        if (string.IsNullOrWhiteSpace(number)) return;
        CallRequested?.Invoke(this, number);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout in fixed pixel positions. AutoScaleMode.None turns off automatic scaling,
    /// so these sizes do not change with font or DPI.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        lblTitle = new System.Windows.Forms.Label();
        lblSubtitle = new System.Windows.Forms.Label();
        lblContactCount = new System.Windows.Forms.Label();
        lblListHint = new System.Windows.Forms.Label();
        lblSelectedContact = new System.Windows.Forms.Label();
        lblSelectedNumber = new System.Windows.Forms.Label();
        txtSearch = NewEditor("Search contacts");
        txtName = NewEditor("Name");
        txtNumber = NewEditor("Phone number");
        txtCompany = NewEditor("Company");
        txtNotes = NewEditor("Notes");
        btnNew = NewButton("+ New Contact", true);
        btnCall = NewButton("Call Contact", true);
        btnSave = NewButton("Save Contact", true);
        btnDelete = NewButton("Delete", false);
        lstContacts = new System.Windows.Forms.ListBox();
        pnlContactList = new Guna2Panel();
        pnlDetails = new Guna2Panel();

        SuspendLayout();
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Background;
        Size = new Size(1110, 720);

        SetLabel(lblTitle, "Contacts", 0, 0, 22, true, Theme.Text);
        SetLabel(lblSubtitle, "A clean address book for customers, colleagues and extensions.", 2, 50, 9.5f, false, Theme.Muted);

        txtSearch.Location = new Point(0, 96);
        txtSearch.Size = new Size(360, 44);
        btnNew.Location = new Point(374, 96);
        btnNew.Size = new Size(140, 44);
        btnNew.Click += btnNew_Click;

        ConfigureCard(pnlContactList, 0, 162, 470, 554);
        ConfigureCard(pnlDetails, 494, 162, 616, 554);

        pnlContactList.Controls.Add(MakeLabel("All contacts", 24, 22, 14, true, Theme.Text));
        lblContactCount = MakeLabel("0 contacts", 24, 52, 9, false, Theme.Muted);
        pnlContactList.Controls.Add(lblContactCount);

        lstContacts.Location = new Point(24, 86);
        lstContacts.Size = new Size(422, 392);
        lstContacts.BackColor = Theme.Surface;
        lstContacts.ForeColor = Theme.Text;
        lstContacts.BorderStyle = BorderStyle.None;
        lstContacts.Font = Theme.Font(10);
        lstContacts.IntegralHeight = false;
        lstContacts.ItemHeight = 30;

        lblListHint = MakeLabel("No contacts yet.", 24, 504, 8.8f, false, Theme.Muted);
        pnlContactList.Controls.Add(lstContacts);
        pnlContactList.Controls.Add(lblListHint);

        lblSelectedContact = MakeLabel("Contact details", 28, 24, 15, true, Theme.Text);
        lblSelectedNumber = MakeLabel("Select a contact", 28, 56, 9, false, Theme.Muted);
        pnlDetails.Controls.Add(lblSelectedContact);
        pnlDetails.Controls.Add(lblSelectedNumber);

        AddCaption(pnlDetails, "Name", 28, 108);
        txtName.Location = new Point(28, 134);
        txtName.Size = new Size(270, 42);
        AddCaption(pnlDetails, "Phone Number", 318, 108);
        txtNumber.Location = new Point(318, 134);
        txtNumber.Size = new Size(270, 42);

        AddCaption(pnlDetails, "Company", 28, 204);
        txtCompany.Location = new Point(28, 230);
        txtCompany.Size = new Size(560, 42);
        AddCaption(pnlDetails, "Notes", 28, 300);
        txtNotes.Location = new Point(28, 326);
        txtNotes.Size = new Size(560, 118);
        txtNotes.Multiline = true;

        btnCall.Location = new Point(28, 482);
        btnCall.Size = new Size(170, 46);
        btnCall.Click += btnCall_Click;
        btnSave.Location = new Point(214, 482);
        btnSave.Size = new Size(170, 46);
        btnSave.Click += btnSave_Click;
        btnDelete.Location = new Point(400, 482);
        btnDelete.Size = new Size(188, 46);
        btnDelete.Click += btnDelete_Click;

        pnlDetails.Controls.Add(txtName);
        pnlDetails.Controls.Add(txtNumber);
        pnlDetails.Controls.Add(txtCompany);
        pnlDetails.Controls.Add(txtNotes);
        pnlDetails.Controls.Add(btnCall);
        pnlDetails.Controls.Add(btnSave);
        pnlDetails.Controls.Add(btnDelete);

        Controls.Add(lblTitle);
        Controls.Add(lblSubtitle);
        Controls.Add(txtSearch);
        Controls.Add(btnNew);
        Controls.Add(pnlContactList);
        Controls.Add(pnlDetails);

        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Shared styling for every text box; the placeholder is the only thing that differs.
    /// </summary>
    private Guna2TextBox NewEditor(string placeholder) => new()
    {
        BorderRadius = 10,
        FillColor = Theme.Background,
        BorderColor = Theme.Border,
        FocusedState = { BorderColor = Theme.Accent },
        ForeColor = Theme.Text,
        PlaceholderText = placeholder,
        PlaceholderForeColor = Theme.Muted,
        Font = Theme.Font(9.5f)
    };

    /// <summary>
    /// Accent buttons use the accent fill and hover colours; the others use the surface shades.
    /// </summary>
    private Guna2Button NewButton(string text, bool accent) => new()
    {
        Text = text,
        BorderRadius = 11,
        FillColor = accent ? Theme.Accent : Theme.Surface2,
        HoverState = { FillColor = accent ? Theme.AccentHover : Theme.Surface3 },
        ForeColor = Theme.Text,
        Font = Theme.Font(9.3f, FontStyle.Bold)
    };

    /// <summary>
    /// Gives a panel the rounded, bordered card look used for both the list and the details area.
    /// </summary>
    private void ConfigureCard(Guna2Panel panel, int x, int y, int width, int height)
    {
        panel.Location = new Point(x, y);
        panel.Size = new Size(width, height);
        panel.BorderRadius = 18;
        panel.FillColor = Theme.Surface;
        panel.BorderColor = Theme.Border;
        panel.BorderThickness = 1;
    }

    private void AddCaption(Control parent, string text, int x, int y)
    {
        parent.Controls.Add(MakeLabel(text, x, y, 8.5f, true, Theme.Muted));
    }

    /// <summary>
    /// Creates a new label. SetLabel applies the same styling to a label that already exists.
    /// </summary>
    private Label MakeLabel(string text, int x, int y, float size, bool bold, Color color) => new()
    {
        Text = text,
        AutoSize = true,
        BackColor = Color.Transparent,
        Location = new Point(x, y),
        Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = color
    };

    private void SetLabel(Label label, string text, int x, int y, float size, bool bold, Color color)
    {
        label.Text = text;
        label.AutoSize = true;
        label.BackColor = Color.Transparent;
        label.Location = new Point(x, y);
        label.Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular);
        label.ForeColor = color;
    }
}

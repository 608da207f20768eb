/*
 * Builds a dialog with one labelled text box per field name, fills each box from an existing JSON
 * record when one is given, and titles it "New" or "Edit" to match. Saving copies every box's text
 * into Values under its field name and sets DialogResult to true. Cancel closes the dialog without
 * filling Values.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Controls = System.Windows.Controls;

namespace QualaVel;

public partial class RecordEditWindow : Window
{
    /// <summary>
    /// Maps each field name to its text box, and Save reads the text back through these same keys.
    /// </summary>
    private readonly Dictionary<string, Controls.TextBox> _boxes = new();
    private readonly List<string> _fields;

    public Dictionary<string, string> Values { get; } = new();

    public RecordEditWindow(string moduleLabel, List<string> fields,
        Dictionary<string, JsonElement>? existing)
    {
        InitializeComponent();
        _fields = fields;
        TitleText.Text = existing == null ? "New " + Singular(moduleLabel)
                                          : "Edit " + Singular(moduleLabel);

        foreach (var f in fields)
        {
            var lbl = new Controls.TextBlock
            {
                Text = Pretty(f),
                Margin = new Thickness(0, 8, 0, 3),
                Foreground = Brushes.Gray
            };
            var box = new Controls.TextBox
            {
                Padding = new Thickness(9, 7, 9, 7),
                FontSize = 14
            };
            // A field that is absent from the existing record keeps an empty box.
            if (existing != null && existing.TryGetValue(f, out var v))
                box.Text = ValStr(v);
            FieldsPanel.Children.Add(lbl);
            FieldsPanel.Children.Add(box);
            _boxes[f] = box;
        }

        // Focus is set on Loaded because the box cannot take focus before it is shown.
        if (fields.Count > 0)
            FieldsPanel.Loaded += (_, _) => _boxes[fields[0]].Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Values.Clear();
        foreach (var f in _fields)
            Values[f] = _boxes[f].Text;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Numbers keep their raw JSON text. Null, arrays and objects become empty text.
    /// </summary>
    private static string ValStr(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.ToString(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => ""
    };

    private static string Pretty(string k)
    {
        var s = k.Replace('_', ' ');
        // For example, "first_name" becomes "First name".
        return s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];
    }

    /// <summary>
    /// For example, "Orders" becomes "Order". Only a trailing lowercase "s" is removed.
    /// </summary>
    private static string Singular(string label) => label.EndsWith("s") ? label[..^1] : label;
}

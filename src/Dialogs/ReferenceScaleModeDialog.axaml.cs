/*
 * Offers three buttons that each set Result and close: Same gives false, Separate gives true,
 * Cancel gives null. Closing the window any other way also leaves Result null.
 */
using Avalonia.Controls;

namespace BuildingSketcher2.Dialogs;

public partial class ReferenceScaleModeDialog : Window
{
    /// <summary>true = Separate, false = Same, null = отменено.</summary>
    public bool? Result { get; private set; }

    public ReferenceScaleModeDialog()
    {
        InitializeComponent();
        SameButton.Click += (_, _) => { Result = false; Close(); };
        SeparateButton.Click += (_, _) => { Result = true; Close(); };
        CancelButton.Click += (_, _) => { Result = null; Close(); };
    }
}

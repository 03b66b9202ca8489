using System.Drawing;
using System.Net.Http.Json;
using System.Text.Json;
using System.Diagnostics;
#if WINDOWS
using System.Windows.Forms;
#endif

namespace EldeRia.Agent;

/// Pairs this PC: the user types a one-time code from the website and the agent
/// trades it for a device token.
public static class Pairing
{
    /// <summary>
    /// Returns null on success, or a message to show the user on failure.
    /// </summary>
    public static async Task<string?> Redeem(string code, Store store)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var resp = await http.PostAsJsonAsync(Store.Server + "/api/pair/agent/redeem",
            new { code, hello = Store.Hello() });
        var body = await resp.Content.ReadAsStringAsync();
        // The server's "detail" text is preferred; if the body is not JSON or lacks it, the status
        // code is shown.
        if (!resp.IsSuccessStatusCode)
        {
            try { return JsonDocument.Parse(body).RootElement.GetProperty("detail").GetString() ?? $"HTTP {(int)resp.StatusCode}"; }
            catch { return $"HTTP {(int)resp.StatusCode}"; }
        }
        var root = JsonDocument.Parse(body).RootElement;
        // A success body missing any of these fields throws here, and nothing is saved.
        store.Token = root.GetProperty("token").GetString();
        store.DeviceId = root.GetProperty("deviceId").GetInt64();
        store.Name = root.GetProperty("name").GetString();
        // Saved only after all three fields are read, so a partial pairing is never stored.
        store.Save();
        return null;
    }

#if WINDOWS
    /// Asks the user for the connection code; null when cancelled or left blank.
    public static string? AskCode(string? error = null)
    {
        // When an error line is shown, the dialog is taller and the site link moves down to make
        // room for it.
        using var f = new Form
        {
            Text = "EldeRia — connect this PC",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(380, error is null ? 150 : 175),
            Font = new Font("Segoe UI", 10),
        };
        var label = new Label
        {
            Text = "On portal.example open Devices → \"Get a PC code\" and type the code here:",
            Location = new Point(14, 12),
            Size = new Size(352, 42),
        };
        var box = new TextBox
        {
            Location = new Point(14, 60),
            Size = new Size(200, 32),
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 7,
            Font = new Font("Consolas", 16, FontStyle.Bold),
        };
        var btn = new Button { Text = "Connect", Location = new Point(226, 60), Size = new Size(140, 34), DialogResult = DialogResult.OK };
        f.Controls.AddRange([label, box, btn]);
        if (error is not null)
            f.Controls.Add(new Label
            {
                Text = error,
                ForeColor = Color.Firebrick,
                Location = new Point(14, 104),
                Size = new Size(352, 40),
            });
        var site = new LinkLabel
        {
            Text = "Open portal.example",
            Location = new Point(14, error is null ? 112 : 142),
            AutoSize = true,
        };
        site.LinkClicked += (_, _) => OpenSite();
        f.Controls.Add(site);
        f.AcceptButton = btn;
        // A blank or whitespace-only code counts as cancelled and returns null.
        return f.ShowDialog() == DialogResult.OK && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
    }
#endif

    public static void OpenSite()
    {
        // UseShellExecute opens the address in the default browser. Failures are ignored because
        // the link is only a convenience.
        try { Process.Start(new ProcessStartInfo("https://portal.example") { UseShellExecute = true }); }
        catch { }
    }
}

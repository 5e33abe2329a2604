/*
 * Draws parts of the task pane (place icons, links and images faded by the shared
 * drawingContentOpacity) and keeps the form from taking activation when it is embedded in a parent
 * window, so the root window stays in the foreground. User settings live in a per-user registry
 * key. Text settings are also mirrored to a line file of Base64 values under local application
 * data, which ReadTextSetting falls back to when the registry value is absent. ShowSettings builds
 * a modal dialog from these readers and, on OK, writes every value back and adds or removes a Run
 * entry for a watcher executable.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace XPExplorerTaskPane {
sealed partial class TaskPaneForm : Form {
    /// <summary>
    /// Desktop is cut from a fixed region of sourcePanels[1] through DrawIcon, while the other
    /// targets draw a stored icon through DrawTaskIcon; a target with no case draws nothing.
    /// </summary>
    void DrawOtherPlaceIcon(Graphics graphics, OtherPlaceTarget target, Point location){
        switch(target){
            case OtherPlaceTarget.Desktop: DrawIcon(graphics, sourcePanels[1], new Rectangle(8,36,17,18), location); break;
            case OtherPlaceTarget.SharedDocuments: DrawTaskIcon(graphics, otherSharedDocumentsIcon, location); break;
            case OtherPlaceTarget.MyDocuments: DrawTaskIcon(graphics, otherMyDocumentsIcon, location); break;
            case OtherPlaceTarget.SharedMusic: DrawTaskIcon(graphics, otherSharedMusicIcon, location); break;
            case OtherPlaceTarget.SharedPictures: DrawTaskIcon(graphics, otherSharedPicturesIcon, location); break;
            case OtherPlaceTarget.MyComputer: DrawTaskIcon(graphics, myComputerIcon, location); break;
            case OtherPlaceTarget.NetworkPlaces: DrawTaskIcon(graphics, myNetworkPlacesIcon, location); break;
            case OtherPlaceTarget.ControlPanel: DrawTaskIcon(graphics, otherControlPanelIcon, location); break;
        }
    }

    void DrawImageWithOpacity(Graphics g, Image image, Rectangle destination, Rectangle source){
        // Opacity at or above .995 counts as full, so the cheaper draw without attributes is used.
        if(drawingContentOpacity>=.995f){
            g.DrawImage(image,destination,source,GraphicsUnit.Pixel);
            return;
        }
        using(System.Drawing.Imaging.ImageAttributes attributes=new System.Drawing.Imaging.ImageAttributes()){
            System.Drawing.Imaging.ColorMatrix matrix=new System.Drawing.Imaging.ColorMatrix();
            // A new ColorMatrix is the identity, so only alpha is scaled; at 0.5 every pixel is
            // drawn at half its alpha with colour unchanged.
            matrix.Matrix33=drawingContentOpacity;
            attributes.SetColorMatrix(matrix);
            // Explorer list icons can have an opaque rectangular matte outside
            // of the symbol.
            Color matte=Color.FromArgb(214,223,247);
            // The key covers exactly one colour and applies only on this faded path; at full
            // opacity matte pixels are drawn as they are.
            attributes.SetColorKey(matte,matte);
            g.DrawImage(image,destination,source.X,source.Y,source.Width,source.Height,GraphicsUnit.Pixel,attributes);
        }
    }

    void DrawLink(Graphics graphics, string text, Rectangle bounds, int action){
        // Below .18 opacity a link is skipped entirely rather than drawn faint.
        if(drawingContentOpacity<.18f) return;
        // Bounds shorter than 20 pixels are raised to 20; taller bounds are kept.
        if(bounds.Height<20) bounds.Height=20;
        // A link is hot when its action id equals hotAction; it is then drawn lighter and
        // underlined.
        bool hot=hotAction==action;
        Color color=hot?Color.FromArgb(66,142,255):Color.FromArgb(33,93,198);
        // The font is created and disposed on each call; NoPrefix keeps '&' literal instead of
        // turning it into a mnemonic underline.
        using(Font font=new Font("Tahoma",8.25f,hot?FontStyle.Underline:FontStyle.Regular,GraphicsUnit.Point))
            TextRenderer.DrawText(graphics,text,font,ScrollAdjustedTextBounds(bounds),color,TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }

    protected override CreateParams CreateParams {
        // The extra styles are added only when embedded; a standalone form keeps its default
        // styles.
        get { CreateParams cp=base.CreateParams; if(embeddedParent!=IntPtr.Zero) cp.ExStyle |= 0x0A000000 /* WS_EX_COMPOSITED | WS_EX_NOACTIVATE */; return cp; }
    }

    protected override void WndProc(ref Message m){
        // When embedded, a click would normally activate this form. Instead the root ancestor is
        // made foreground, and MA_NOACTIVATE lets the click go through without activating the
        // pane.
        if(embeddedParent!=IntPtr.Zero && m.Msg==0x0021 /* WM_MOUSEACTIVATE */){
            SetForegroundWindow(GetAncestor(Handle,2 /* GA_ROOT */));
            m.Result=(IntPtr)3; /* MA_NOACTIVATE */
            return;
        }
        base.WndProc(ref m);
    }

    void KeepExplorerActive(){
        // Does the same root-foreground step on demand; it does nothing when the form is not
        // embedded.
        if(embeddedParent!=IntPtr.Zero) SetForegroundWindow(GetAncestor(Handle,2 /* GA_ROOT */));
    }

    /// <summary>
    /// A missing key, a missing value or any exception (such as a non-numeric string) yields
    /// fallback; any nonzero number reads as true.
    /// </summary>
    static bool ReadSetting(string name, bool fallback){
        try {
            using(RegistryKey key=Registry.CurrentUser.OpenSubKey(SettingsKeyPath)) {
                object value= key==null ? null : key.GetValue(name);
                return value==null ? fallback : Convert.ToInt32(value)!=0;
            }
        } catch { return fallback; }
    }
    /// <summary>
    /// CreateSubKey creates the key if it is absent; 1 and 0 match ReadSetting's nonzero test.
    /// Exceptions here are not caught.
    /// </summary>
    static void WriteSetting(string name, bool value){
        using(RegistryKey key=Registry.CurrentUser.CreateSubKey(SettingsKeyPath)) {
            key.SetValue(name,value?1:0,RegistryValueKind.DWord);
        }
    }
    static string ReadTextSetting(string name){
        try {
            using(RegistryKey key=Registry.CurrentUser.OpenSubKey(SettingsKeyPath)) {
                // A value that is present wins, even an empty string; only an absent value or an
                // error falls through to the backup file.
                object value=key==null?null:key.GetValue(name,null);
                if(value!=null) return Convert.ToString(value);
            }
        } catch {}
        return ReadRouteBackup(name);
    }
    static void WriteTextSetting(string name, string value){
        using(RegistryKey key=Registry.CurrentUser.CreateSubKey(SettingsKeyPath)) {
            // Null is stored as an empty string so the value always exists afterwards.
            key.SetValue(name,value==null?string.Empty:value,RegistryValueKind.String);
        }
        // The backup is rebuilt after every text write, from what the registry now holds.
        WriteRouteBackup();
    }
    static string RouteBackupPath{
        get{ return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),@"XP Explorer Task Pane\routes.dat"); }
    }
    /// <summary>
    /// Base64 keeps line breaks and '=' in values from breaking the name=value line format; padding
    /// '=' is safe because lines are split at the first '='.
    /// </summary>
    static string EncodeRoute(string value){ return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value??string.Empty)); }
    static string DecodeRoute(string value){
        // Invalid Base64 decodes to an empty string rather than throwing.
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value??string.Empty)); } catch { return string.Empty; }
    }
    static string ReadRouteBackup(string name){
        try {
            if(!File.Exists(RouteBackupPath)) return string.Empty;
            string[] lines=File.ReadAllLines(RouteBackupPath);
            for(int i=0;i<lines.Length;i++) {
                // Names are matched ordinally and case-sensitively, and the first matching line
                // wins; equal>0 skips lines with an empty name. A missing file or entry gives an
                // empty string.
                string line=lines[i]; int equal=line.IndexOf('=');
                if(equal>0 && string.Equals(line.Substring(0,equal),name,StringComparison.Ordinal)) return DecodeRoute(line.Substring(equal+1));
            }
        } catch {}
        return string.Empty;
    }
    static void WriteRouteBackup(){
        try {
            // All three names are rewritten together, so the file mirrors the registry; a missing
            // key writes three empty entries. Errors are ignored.
            string website=string.Empty, email=string.Empty, soulseek=string.Empty;
            using(RegistryKey key=Registry.CurrentUser.OpenSubKey(SettingsKeyPath)) {
                if(key!=null){ website=Convert.ToString(key.GetValue("MyWebsite",string.Empty)); email=Convert.ToString(key.GetValue("MyEmail",string.Empty)); soulseek=Convert.ToString(key.GetValue("SoulseekPath",string.Empty)); }
            }
            // The folder must exist before WriteAllLines can create the file.
            Directory.CreateDirectory(Path.GetDirectoryName(RouteBackupPath));
            File.WriteAllLines(RouteBackupPath,new[]{ "MyWebsite="+EncodeRoute(website),"MyEmail="+EncodeRoute(email),"SoulseekPath="+EncodeRoute(soulseek) });
        } catch {}
    }

    void ShowSettings(object sender, EventArgs e){
        // Every control is in a using block, so all of them are disposed when the method leaves,
        // including the early return on Cancel.
        using(Form form=new Form())
        using(TabControl tabs=new TabControl())
        using(TabPage general=new TabPage("General"))
        using(TabPage customization=new TabPage("Customization"))
        using(CheckBox autoShow=new CheckBox())
        using(CheckBox rememberNav=new CheckBox())
        using(CheckBox bothPanes=new CheckBox())
        using(CheckBox runAtStartup=new CheckBox())
        using(Label websiteLabel=new Label())
        using(TextBox websiteText=new TextBox())
        using(Label emailLabel=new Label())
        using(TextBox emailText=new TextBox())
        using(Label soulseekLabel=new Label())
        using(TextBox soulseekText=new TextBox())
        using(Button okButton=new Button())
        using(Button cancelButton=new Button()){
            form.Text="XP Task Pane Settings"; form.FormBorderStyle=FormBorderStyle.FixedDialog; form.StartPosition=FormStartPosition.CenterParent; form.ClientSize=new Size(430,318); form.MaximizeBox=false; form.MinimizeBox=false; form.ShowInTaskbar=false;
            tabs.SetBounds(12,12,402,254); tabs.TabPages.Add(general); tabs.TabPages.Add(customization);
            autoShow.Text="Automatically show XP Task Pane in new Explorer windows"; autoShow.SetBounds(14,18,350,22); autoShow.Checked=ReadSetting("AutoShow",true);
            rememberNav.Text="Remember Navigation pane as the active sidebar choice"; rememberNav.SetBounds(14,50,350,22); rememberNav.Checked=ReadSetting("RememberNavigation",true);
            bothPanes.Text="Allow XP Task Pane and Navigation pane side by side"; bothPanes.SetBounds(14,82,360,22); bothPanes.Checked=ReadSetting("AllowBothPanes",false);
            runAtStartup.Text="Start the XP Task Pane watcher with Windows"; runAtStartup.SetBounds(14,114,360,22);
            // The box reflects only whether the Run value exists, not which path it points to.
            using(RegistryKey run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) runAtStartup.Checked=run!=null && run.GetValue("XP Task Pane Window Watcher")!=null;
            websiteLabel.Text="My website (Publish this item to the Web):"; websiteLabel.SetBounds(14,16,360,18); websiteText.SetBounds(14,35,360,22); websiteText.Text=ReadTextSetting("MyWebsite");
            emailLabel.Text="My email (E-mail this item, or enter a webmail address):"; emailLabel.SetBounds(14,69,360,18); emailText.SetBounds(14,88,360,22); emailText.Text=ReadTextSetting("MyEmail");
            soulseekLabel.Text="Soulseek path (Shop for music online; leave blank to open the website):"; soulseekLabel.SetBounds(14,122,360,18); soulseekText.SetBounds(14,141,360,22); soulseekText.Text=ReadTextSetting("SoulseekPath");
            general.Controls.AddRange(new Control[]{autoShow,rememberNav,bothPanes,runAtStartup});
            customization.Controls.AddRange(new Control[]{websiteLabel,websiteText,emailLabel,emailText,soulseekLabel,soulseekText});
            okButton.Text="OK"; okButton.DialogResult=DialogResult.OK; okButton.SetBounds(254,279,75,25);
            cancelButton.Text="Cancel"; cancelButton.DialogResult=DialogResult.Cancel; cancelButton.SetBounds(339,279,75,25);
            form.Controls.AddRange(new Control[]{tabs,okButton,cancelButton}); form.AcceptButton=okButton; form.CancelButton=cancelButton;
            // Cancel or closing the dialog leaves every setting untouched.
            if(form.ShowDialog(this)!=DialogResult.OK) return;
            WriteSetting("AutoShow",autoShow.Checked); WriteSetting("RememberNavigation",rememberNav.Checked); WriteSetting("AllowBothPanes",bothPanes.Checked);
            // Values are trimmed; the Soulseek path also loses surrounding double quotes, so "\"a
            // b.exe\"" is stored as a b.exe.
            WriteTextSetting("MyWebsite",websiteText.Text.Trim()); WriteTextSetting("MyEmail",emailText.Text.Trim()); WriteTextSetting("SoulseekPath",soulseekText.Text.Trim().Trim('"'));
            string watcher=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"XPTaskPaneWindowWatcher.exe");
            using(RegistryKey run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                // The entry is written only when the box is checked and the watcher file exists in
                // the application's base directory. The path is quoted so spaces survive;
                // otherwise the value is deleted, and false means no error if it is already
                // absent.
                if(runAtStartup.Checked && File.Exists(watcher)) run.SetValue("XP Task Pane Window Watcher","\""+watcher+"\""); else run.DeleteValue("XP Task Pane Window Watcher",false);
            }
        }
    }
}
}

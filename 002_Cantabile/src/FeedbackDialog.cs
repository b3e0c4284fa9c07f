/*
 * Shows a dialog for a crash or other report, lets the user add an email address and notes, and
 * uploads the report. _message holds the path of a zip archive; Send writes the notes and build
 * details to a temporary JSON file, adds it to that archive, uploads the archive to UploadUrl and
 * checks the server's reply. The email field is prefilled from EmailDefaults and then, if present,
 * from a JSON file beside the archive through the EmailAddress property.
 */
using GuiKit;
using GuiKit.Forms;
using System;
using System.Net;
using System.Text;
using System.Reflection;
using System.IO;
using System.Diagnostics;

public sealed class FeedbackDialog : Dialog
{
    // Address the report is uploaded to (a setting, so a run or test can point it elsewhere)
    public static string UploadUrl { get; set; } = ResourceStrings.byg(-1339223969);

    // Path to the crash report file
    string _message;
    bool isException;
    /// <summary>
    /// Both may be null: info is shown in a label that is hidden when null or empty, and both are
    /// sent with the report.
    /// </summary>
    string module;
    string info;

    // Controls
    TextField email;
    TextArea userInfo;

    // Construct
    public FeedbackDialog(string message, bool isException, string inf, string mod)
    {
        this._message = message;
        this.isException = isException;
        this.info = inf;
        this.module = mod;

        // Create
        Title = ResourceStrings.byg(-1339223864);

        // An exception names the failing module unless there is no module or its lowercased file
        // name contains a fixed resource string; other cases get a general message.
        string messageAndException = null;
        if (isException)
        {
            if (module != null)
            {
                string modFilename = Path.GetFileNameWithoutExtension(module);
                if (modFilename.ToLowerInvariant().IndexOf(ResourceStrings.byg(-1339222306)) < 0)
                {
                    messageAndException = string.Format(ResourceStrings.byg(-1339222322), modFilename);
                }                       
            }

            if (messageAndException == null)
            {
                messageAndException = ResourceStrings.byg(-1339222483);
            }
        }
        else
        {
            messageAndException = ResourceStrings.byg(-1339222141);
        }

        // Create dialog
        Client = new Form(
            new LinearLayout(Orientation.Vertical)
            {
                Width = 500,
                Height = AutoSize.Children,
                Padding = 10,
                Spacing = 10,

                InitSubViews =
                {
                    // Icon and text
                    new LinearLayout(Orientation.Horizontal)
                    {
                        Spacing = 10,
                        InitSubViews =
                        {
                            new SystemIconView(isException ? SystemIcon.Error : SystemIcon.Information)
                            {
                                MarginTop = 6,
                            },
                            new LinearLayout(Orientation.Vertical)
                            {
                                Spacing = 5,
                                InitSubViews = 
                                {
                                    new Label(messageAndException){ Width = Length.Star(1)},
                                    new Label(string.Format(ResourceStrings.byg(-1339222075), info)) { Width = Length.Star(1), Gone = string.IsNullOrEmpty(info)},
                                    new Label(ResourceStrings.byg(-1339222026)) { Width = Length.Star(1)}
                                }        
                            }
                        }
                    },

                    // Email address
                    new Label(ResourceStrings.byg(-1339222238))
                    {
                        MarginTop = 10,
                    },

                    (email = new TextField()
                    {
                        MarginTop = -5,
                        Width = Length.Star(1),
                        Text = new EmailDefaults().GetEmail()
                    }),

                    // User entered info
                    new Label(ResourceStrings.byg(-1339222159)),
                    (userInfo = new TextArea()
                    {
                        MarginTop = -5,
                        Width = Length.Star(1),
                        Height = 60
                    }),

                    // Bottom row
                    new LinearLayout(Orientation.Horizontal)
                    {
                        Spacing = 10,
                        InitSubViews = 
                        {
                            new Button(ResourceStrings.byg(-1339223876))
                            {
                                Click = ShowDetails,
                            },

                            new FrameLayout()
                            {
                                Width = Length.Star(1),
                            },

                            new Button(ResourceStrings.byg(-1339223856))
                            {
                                IsDefault = true,
                                Click = Send,
                            },

                            new Button(ResourceStrings.byg(-1339223843))
                            {
                                IsCancel = true,
                            }
                        }
                    }
                }
            }
        );

        // Try to load the user's details
        try
        {
            // Fills this object's JsonName members from the file, so a stored emailAddress
            // replaces the EmailDefaults value; a missing or unreadable file is ignored and the
            // default stays.
            JsonStore.PopulateFile(GetReportFilePath(), this, SerializerOptions.None);
        }
        catch
        {
        }

        userInfo.TakeFocus();
    }

    // Get path to email address file
    public string GetReportFilePath()
    {
        // Looks in the archive's own folder: for an archive at dir/report.zip this is a fixed file
        // name inside dir.
        return Path.Combine(Path.GetDirectoryName(this._message), ResourceStrings.byg(-1339223832));
    }

    /// <summary>
    /// Returns the named entry's text wrapped in a format string with its name, or an empty string
    /// when the entry is missing or anything fails.
    /// </summary>
    string ExtractFile(ZipArchive zip, string name)
    {
        try
        {
            int id = zip.FindEntry(name, true);
            if (id >= 0)
            {
                using (var stream = zip.GetInputStream((long)id))
                {
                    using (var r = new StreamReader(stream))
                    {
                        string info = r.ReadToEnd();
                        return string.Format(ResourceStrings.byg(-1339224061), name, info);
                    }
                }
            }
            else
                return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }


    // Send the details
    void Send()
    {
        Cursor.Kind = CursorKind.Busy;

        // Serialize the report and the user's notes to a temp file
        string jsonTemp = System.IO.Path.GetTempFileName();
        // BuildNumber is the Build part of the entry assembly's version; Platform is one of two
        // strings chosen by process bitness.
        JsonStore.WriteFileSafely(jsonTemp, new FeedbackReport
        {
            Email = email.Text,
            Info = userInfo.Text,
            Context = this.info,
            Module = module,
            BuildNumber = Assembly.GetEntryAssembly().GetName().Version.Build,
            Platform = Environment.Is64BitProcess ? ResourceStrings.byg(-1339224032) : ResourceStrings.byg(-1339224010)
        }, SerializerOptions.None, null);

        // Bundle all the files together
        ZipArchive zip = new ZipArchive(this._message);
        // The archive is updated before the upload, so a failed upload still leaves the added
        // entry in it.
        zip.BeginUpdate();
        zip.Add(jsonTemp, ResourceStrings.byg(-1339224022));
        zip.CommitUpdate();
        zip.Close();

        // Delete the temp file
        try
        {
            // A failed delete is ignored; the JSON is already inside the archive.
            System.IO.File.Delete(jsonTemp);
        }
        catch
        {
        }

        // Send the file
        try
        {
            WebClient client = new WebClient();

            // Uploads the whole archive file; the reply body must equal a fixed string after
            // trimming, or the upload counts as failed.
            byte[] b = client.UploadFile(UploadUrl, ResourceStrings.byg(-1339224202), this._message);
            if (Encoding.UTF8.GetString(b).Trim() != ResourceStrings.byg(-1339223661))
            {
                throw new InvalidOperationException(ResourceStrings.byg(-1339223654));
            }
        }
        catch (Exception x)
        {
            // Network errors and a wrong reply both end here; the method returns without closing,
            // so the dialog stays open.
            MessageBox.Error(string.Format(ResourceStrings.byg(-1339223648), x.Message));
            return;
        }

        // Success!
        MessageBox.Information(ResourceStrings.byg(-1339223587));
        Close();
    }

    // Show file explorer containing dmp file
    void ShowDetails()
    {
        try
        {
            // Starts an external program with the archive path in its arguments; a failure to
            // start is shown, not thrown.
            Process.Start(new ProcessStartInfo(ResourceStrings.byg(-1339223556), string.Format(ResourceStrings.byg(-1339223791), _message)));
        }
        catch (Exception x)
        {
            MessageBox.Error(string.Format(ResourceStrings.byg(-1339223804), x.Message));
        }
    }

    /// <summary>
    /// Exposes the email field to JsonStore under the name emailAddress, which is how PopulateFile
    /// fills it.
    /// </summary>
    [JsonName("emailAddress")]
    public string EmailAddress
    {
        get { return email.Text; }
        set { email.Text = value; }
    }

    // Report details written alongside the crash report
    sealed class FeedbackReport
    {
        /// <summary>
        /// These names become the keys of the JSON entry added to the archive.
        /// </summary>
        [JsonName("email")]
        public string Email;

        [JsonName("info")]
        public string Info;

        [JsonName("context")]
        public string Context;

        [JsonName("module")]
        public string Module;

        [JsonName("buildNumber")]
        public int BuildNumber;

        [JsonName("platform")]
        public string Platform;
    }
}

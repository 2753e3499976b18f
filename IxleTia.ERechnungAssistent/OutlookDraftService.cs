/*
 * Creates Outlook email drafts and lists Outlook accounts and signatures, all through late-bound
 * COM with `dynamic` objects, so neither Outlook nor Word is referenced at compile time.
 * GetAccounts and GetSignatures each start their own Outlook or Word instance, collect names, and
 * return a list that is empty or partial when COM fails. OpenDraft checks its inputs, binds the
 * chosen account, sets recipients, subject, format and attachment, and displays the item. It then
 * calls InsertTextAndSelectedSignature, which rewrites the body through the compose window's Word
 * editor and uses ResolveSignatureName and InsertSignatureFile to add a signature. COM objects are
 * released through Release once they are no longer used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace IxleTia.ERechnungAssistent
{
    // Outlook integration via late-bound COM: sending account, body format,
    // invoice attachment and the user's chosen Outlook signature.
    internal static class OutlookDraftService
    {
        /// <summary>
        /// Starts a hidden Word instance and reads the names from its email signature entries.
        /// Blank names are skipped, and the list is sorted by current culture, ignoring case. Any
        /// COM failure is swallowed, so the caller gets whatever names were read before the error.
        /// </summary>
        public static List<OutlookSignatureInfo> GetSignatures()
        {
            List<OutlookSignatureInfo> result = new List<OutlookSignatureInfo>();
            Type wordType = Type.GetTypeFromProgID("Word.Application");
            // No registered Word ProgID means no signatures, not an error.
            if (wordType == null)
            {
                return result;
            }
            dynamic word = null;
            dynamic options = null;
            dynamic signatures = null;
            try
            {
                word = Activator.CreateInstance(wordType);
                try { word.Visible = false; } catch { }
                options = word.EmailOptions.EmailSignature;
                signatures = options.EmailSignatureEntries;
                int count = Convert.ToInt32(signatures.Count, System.Globalization.CultureInfo.InvariantCulture);
                // COM collections here are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    dynamic entry = null;
                    try
                    {
                        entry = signatures.Item(i);
                        string name = Convert.ToString(entry.Name, System.Globalization.CultureInfo.CurrentCulture) ?? "";
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            result.Add(new OutlookSignatureInfo { Name = name });
                        }
                    }
                    finally
                    {
                        Release(entry);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Word is quit without saving before the references are released, children before
                // parents.
                try { if (word != null) word.Quit(false); } catch { }
                Release(signatures);
                Release(options);
                Release(word);
            }
            return result.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Picks the signature name to insert. "none" gives "". "specific" gives the available name
        /// that matches selectedName, ignoring case, or "" with no further fallback. Any other mode
        /// tries accountKey first and then outlookDefault. Names are compared in list order, and
        /// the first hit wins.
        /// </summary>
        internal static string ResolveSignatureName(string mode, string selectedName, string accountKey, IEnumerable<string> availableNames, string outlookDefault)
        {
            if (string.Equals(mode, "none", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            // A null list counts as empty, and blank entries are dropped, so a blank selectedName
            // or outlookDefault can never match.
            List<string> available = (availableNames ?? Enumerable.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
            if (string.Equals(mode, "specific", StringComparison.OrdinalIgnoreCase))
            {
                return available.FirstOrDefault(name => string.Equals(name, selectedName, StringComparison.OrdinalIgnoreCase)) ?? "";
            }
            // Three matches are tried in order, from strictest to loosest. For example, with key
            // "sales" and names ["Default", "Team (sales)", "Salesteam"], there is no exact name,
            // and the parenthesized check returns "Team (sales)" before the looser substring check
            // could pick "Salesteam".
            if (!string.IsNullOrWhiteSpace(accountKey))
            {
                string exact = available.FirstOrDefault(name => string.Equals(name, accountKey, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(exact))
                {
                    return exact;
                }
                string parenthesized = available.FirstOrDefault(name => name.IndexOf("(" + accountKey + ")", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!string.IsNullOrWhiteSpace(parenthesized))
                {
                    return parenthesized;
                }
                string embedded = available.FirstOrDefault(name => name.IndexOf(accountKey, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!string.IsNullOrWhiteSpace(embedded))
                {
                    return embedded;
                }
            }
            // If no name is tied to the account, or there is no key, the signature Outlook uses
            // for new messages is taken, but only if it is still among the available names.
            return available.FirstOrDefault(name => string.Equals(name, outlookDefault, StringComparison.OrdinalIgnoreCase)) ?? "";
        }

        /// <summary>
        /// Lists the accounts of the current Outlook profile in profile order. Each Key is the SMTP
        /// address, or the display name when there is no address. Accounts whose key is blank are
        /// left out, and COM errors are swallowed, so the list can be empty or partial.
        /// </summary>
        public static List<OutlookAccountInfo> GetAccounts()
        {
            List<OutlookAccountInfo> result = new List<OutlookAccountInfo>();
            Type outlookType = Type.GetTypeFromProgID("Outlook.Application");
            if (outlookType == null)
            {
                return result;
            }
            dynamic outlook = null;
            dynamic namespaceObject = null;
            dynamic accounts = null;
            try
            {
                outlook = Activator.CreateInstance(outlookType);
                namespaceObject = outlook.Session;
                accounts = namespaceObject.Accounts;
                int count = Convert.ToInt32(accounts.Count, System.Globalization.CultureInfo.InvariantCulture);
                for (int i = 1; i <= count; i++)
                {
                    dynamic account = null;
                    try
                    {
                        account = accounts.Item(i);
                        string caption = Convert.ToString(account.DisplayName, System.Globalization.CultureInfo.CurrentCulture) ?? "";
                        string smtp = "";
                        // SmtpAddress can throw for some account types, and the display name is
                        // then used as the key.
                        try { smtp = Convert.ToString(account.SmtpAddress, System.Globalization.CultureInfo.InvariantCulture) ?? ""; } catch { }
                        string key = string.IsNullOrWhiteSpace(smtp) ? caption : smtp;
                        // Caption shows "Name (address)" only when both differ. When they are
                        // equal or the address is missing, the key alone is shown.
                        string display = string.IsNullOrWhiteSpace(smtp) || string.Equals(caption, smtp, StringComparison.OrdinalIgnoreCase)
                            ? key
                            : caption + " (" + smtp + ")";
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            result.Add(new OutlookAccountInfo { Key = key, Caption = display });
                        }
                    }
                    finally
                    {
                        Release(account);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                Release(accounts);
                Release(namespaceObject);
                Release(outlook);
            }
            return result;
        }

        /// <summary>
        /// Throws before any Outlook work if the recipients fail validation, the attachment file is
        /// missing, or Outlook is not registered. A non-blank accountKey must match an account in
        /// the profile, or an exception is thrown. A blank key leaves the sending account to
        /// Outlook.
        /// </summary>
        public static void OpenDraft(string accountKey, string recipients, string subject,
            string plainBody, string attachmentPath, string messageFormat, string signatureMode, string signatureName)
        {
            if (!EmailTemplateEngine.ValidRecipients(recipients))
            {
                throw new InvalidOperationException("Bitte tragen Sie eine gültige Empfänger-E-Mail-Adresse ein.");
            }
            if (string.IsNullOrWhiteSpace(attachmentPath) || !File.Exists(attachmentPath))
            {
                throw new FileNotFoundException("Die fertige Rechnungsdatei wurde nicht gefunden.", attachmentPath);
            }
            Type outlookType = Type.GetTypeFromProgID("Outlook.Application");
            if (outlookType == null)
            {
                throw new InvalidOperationException("Microsoft Outlook (klassische Desktop-App) wurde nicht gefunden. " +
                    "Nur Outlook bietet unter Windows eine verlässliche Schnittstelle für E-Mail-Konto, Signatur und Dateianlage.");
            }
            // This Outlook instance is not released here, because the displayed draft stays open
            // for the user.
            dynamic app = Activator.CreateInstance(outlookType);
            dynamic selectedAccount = null;
            if (!string.IsNullOrWhiteSpace(accountKey))
            {
                dynamic accounts = app.Session.Accounts;
                int count = Convert.ToInt32(accounts.Count, System.Globalization.CultureInfo.InvariantCulture);
                for (int i = 1; i <= count; i++)
                {
                    // The first account whose SMTP address or display name equals the key,
                    // ignoring case, is used.
                    object account = accounts.Item(i);
                    if (AccountMatches(account, accountKey))
                    {
                        selectedAccount = account;
                        break;
                    }
                }
                if (selectedAccount == null)
                {
                    throw new InvalidOperationException("Das gespeicherte E-Mail-Konto „" + accountKey + "“ ist im aktuellen Outlook-Profil nicht verfügbar. " +
                        "Bitte wählen Sie es in den E-Mail-Einstellungen erneut aus.");
                }
            }
            dynamic mail = null;
            if (selectedAccount != null)
            {
                try
                {
                    // The draft is created in folder 16 of the account's own delivery store. If
                    // that fails, mail is reset to null, so the generic CreateItem(0) path below
                    // is used.
                    dynamic store = selectedAccount.DeliveryStore;
                    dynamic drafts = store.GetDefaultFolder(16);
                    mail = drafts.Items.Add("IPM.Note");
                }
                catch
                {
                    mail = null;
                }
            }
            if (mail == null)
            {
                mail = app.CreateItem(0);
            }

            if (selectedAccount != null)
            {
                // Bind the sending account before assigning To/body/attachments
                // and before display.
                mail.SendUsingAccount = selectedAccount;
                SetRepresentedSender(mail, selectedAccount, accountKey);
            }

            mail.To = recipients.Trim();
            mail.Subject = subject ?? "";
            // Only "html" and "text" change the format. Any other value keeps the item's default
            // body format.
            if (string.Equals(messageFormat, "html", StringComparison.OrdinalIgnoreCase))
            {
                mail.BodyFormat = 2; // olFormatHTML
            }
            else if (string.Equals(messageFormat, "text", StringComparison.OrdinalIgnoreCase))
            {
                mail.BodyFormat = 1; // olFormatPlain
            }
            // Path.GetFullPath turns a relative path into an absolute one, resolved against the
            // current directory.
            mail.Attachments.Add(Path.GetFullPath(attachmentPath));
            // `Display(false)` opens the draft without blocking the caller.
            mail.Display(false);
            // The account and sender are set again after Display, in addition to the binding
            // before it.
            if (selectedAccount != null)
            {
                mail.SendUsingAccount = selectedAccount;
                SetRepresentedSender(mail, selectedAccount, accountKey);
            }
            InsertTextAndSelectedSignature(mail, plainBody, messageFormat, signatureMode, signatureName, accountKey);
        }

        /// <summary>
        /// Works in the compose window's Word editor. It deletes everything already in the body,
        /// writes plainBody plus a line break at the start, then appends the resolved signature at
        /// the end. Signature names are read from the editor's own Word application, not from a
        /// separate instance.
        /// </summary>
        private static void InsertTextAndSelectedSignature(dynamic mail, string plainBody, string messageFormat,
            string signatureMode, string signatureName, string accountKey)
        {
            // Waits 350 ms after Display before reaching the inspector and its editor.
            Thread.Sleep(350);
            try
            {
                dynamic inspector = mail.GetInspector;
                dynamic editor = inspector.WordEditor;
                dynamic app = editor.Application;
                dynamic emailSignature = app.EmailOptions.EmailSignature;
                dynamic signatures = emailSignature.EmailSignatureEntries;
                List<string> available = new List<string>();
                int count = Convert.ToInt32(signatures.Count, System.Globalization.CultureInfo.InvariantCulture);
                for (int i = 1; i <= count; i++)
                {
                    dynamic entry = signatures.Item(i);
                    // Blank names are kept here. ResolveSignatureName filters them out.
                    available.Add(Convert.ToString(entry.Name, System.Globalization.CultureInfo.CurrentCulture) ?? "");
                }
                string outlookDefault = "";
                // If the default new-message signature can't be read, it stays "". A blank default
                // matches nothing.
                try { outlookDefault = Convert.ToString(emailSignature.NewMessageSignature, System.Globalization.CultureInfo.CurrentCulture) ?? ""; } catch { }
                string resolvedSignature = ResolveSignatureName(signatureMode, signatureName, accountKey, available, outlookDefault);

                dynamic content = editor.Content;
                // Deleting the whole content also removes any signature Outlook inserted on its
                // own, so only the resolved signature ends up in the body.
                content.Delete();
                dynamic anchor = editor.Range(0, 0);
                anchor.InsertAfter((plainBody ?? "") + "\r\n");
                if (!string.IsNullOrWhiteSpace(resolvedSignature))
                {
                    InsertSignatureFile(editor, resolvedSignature, messageFormat);
                }
            }
            catch (Exception ex)
            {
                // With any mode other than "none", every failure in the try block, including
                // writing the body, is reported as a signature error, and the draft is not
                // rewritten. With "none", the body is set directly through the object model
                // instead.
                if (!string.Equals(signatureMode, "none", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Die ausgewählte Outlook-Signatur konnte nicht eingefügt werden. Bitte prüfen Sie die Signaturauswahl unter E-Mail-Einstellungen.", ex);
                }
                if (string.Equals(messageFormat, "text", StringComparison.OrdinalIgnoreCase))
                {
                    mail.Body = plainBody ?? "";
                }
                else
                {
                    // For HTML and any other format value, the text is converted to HTML first.
                    mail.HTMLBody = PlainTextToHtml(plainBody);
                }
            }
        }

        // Inserts the signature file at the end of the compose editor.
        // Formatted .rtf signatures are opened in Word and pasted with their
        // original formatting; plain .txt signatures remain plain text.
        private static void InsertSignatureFile(dynamic editor, string signatureName, string messageFormat)
        {
            // The name must be a bare file name. A value such as "a\b" or "..\x" differs from its
            // Path.GetFileName result and is rejected, so the lookup stays inside the Signatures
            // folder.
            if (string.IsNullOrWhiteSpace(signatureName) || !string.Equals(Path.GetFileName(signatureName), signatureName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Der gespeicherte Signaturname ist ungültig.");
            }
            string signatureFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
            bool wantPlain = string.Equals(messageFormat, "text", StringComparison.OrdinalIgnoreCase);
            // Plain-text drafts use only the .txt file. Other formats prefer .rtf and fall back to
            // .txt when no .rtf exists.
            string path = Path.Combine(signatureFolder, signatureName + (wantPlain ? ".txt" : ".rtf"));
            if (!File.Exists(path) && !wantPlain)
            {
                path = Path.Combine(signatureFolder, signatureName + ".txt");
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Die ausgewählte Outlook-Signaturdatei wurde nicht gefunden.", path);
            }
            // Content.End minus one places the insert point just before the document's final
            // paragraph mark. For example, End 42 gives position 41. The value is clamped to 0 for
            // an empty range.
            int end = Math.Max(0, Convert.ToInt32(editor.Content.End, System.Globalization.CultureInfo.InvariantCulture) - 1);
            dynamic anchor = editor.Range(end, end);
            if (string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase))
            {
                // A .txt signature is inserted as unformatted text, even in an HTML draft that
                // fell back from a missing .rtf.
                anchor.InsertAfter(File.ReadAllText(path, Encoding.Default));
                return;
            }
            dynamic word = null;
            dynamic wordDoc = null;
            dynamic wordRange = null;
            try
            {
                // Formatted signatures need a second Word instance, separate from the editor, to
                // open the .rtf file.
                Type wordType = Type.GetTypeFromProgID("Word.Application");
                if (wordType == null)
                {
                    throw new InvalidOperationException("Microsoft Word wurde für die formatierte Outlook-Signatur nicht gefunden.");
                }
                word = Activator.CreateInstance(wordType);
                try { word.Visible = false; } catch { }
                // Positional arguments are ConfirmConversions false, ReadOnly true and
                // AddToRecentFiles false.
                wordDoc = word.Documents.Open(path, false, true, false);
                wordRange = wordDoc.Content;
                // The copy goes through the system clipboard, so the clipboard's earlier content
                // is replaced.
                wordRange.Copy();
                // 16 = wdFormatOriginalFormatting
                anchor.PasteAndFormat(16);
            }
            finally
            {
                // The document is closed without saving before Word quits, so the read-only file
                // stays unchanged. Each step is wrapped so that a failure doesn't skip the
                // releases.
                try { if (wordDoc != null) { wordDoc.Close(false); } } catch { }
                try { if (word != null) { word.Quit(); } } catch { }
                Release(wordRange);
                Release(wordDoc);
                Release(word);
                Release(anchor);
            }
        }

        // An account matches when the key equals its SMTP address or its
        // display name.
        private static bool AccountMatches(dynamic account, string key)
        {
            // If a property read fails, that value becomes "", and the match is decided by the
            // other one.
            if (account == null) return false;
            string caption = "";
            string smtp = "";
            try { caption = Convert.ToString(account.DisplayName, System.Globalization.CultureInfo.CurrentCulture) ?? ""; } catch { }
            try { smtp = Convert.ToString(account.SmtpAddress, System.Globalization.CultureInfo.InvariantCulture) ?? ""; } catch { }
            return string.Equals(key, smtp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, caption, StringComparison.OrdinalIgnoreCase);
        }

        // Makes the sender follow the selected account: sets SentOnBehalfOfName
        // to its SMTP address and rebinds SendUsingAccount if it does not match.
        private static void SetRepresentedSender(dynamic mail, dynamic selectedAccount, string accountKey)
        {
            // Uses the account's SMTP address, or accountKey when there is no address. If both are
            // blank, SentOnBehalfOfName is left untouched.
            string sender = "";
            try { sender = Convert.ToString(selectedAccount.SmtpAddress, System.Globalization.CultureInfo.InvariantCulture) ?? ""; } catch { }
            if (string.IsNullOrWhiteSpace(sender))
            {
                sender = accountKey ?? "";
            }
            if (!string.IsNullOrWhiteSpace(sender))
            {
                try { mail.SentOnBehalfOfName = sender; } catch { }
            }
            try
            {
                // Re-reads the bound account and assigns selectedAccount again only when the
                // binding is missing or no longer matches the key. Failures are ignored, so the
                // draft keeps whatever account Outlook chose.
                object boundAccount = mail.SendUsingAccount;
                if (boundAccount == null || !AccountMatches(boundAccount, accountKey))
                {
                    mail.SendUsingAccount = selectedAccount;
                }
            }
            catch
            {
            }
        }

        private static string PlainTextToHtml(string value)
        {
            // HTML is encoded before the line breaks are replaced, so the inserted <br> tags stay
            // markup. For example, "a<b\r\nc" becomes "a&lt;b<br>c".
            string encoded = WebUtility.HtmlEncode(value ?? "");
            // A null value gives an empty div. Both CRLF and lone LF become `<br>`, and CRLF is
            // replaced first so it yields one break, not two.
            return "<div style=\"font-family:Calibri,Arial,sans-serif;font-size:11pt\">" +
                encoded.Replace("\r\n", "<br>").Replace("\n", "<br>") + "</div>";
        }

        /// <summary>
        /// Releases all references held through this runtime wrapper, so the object must not be
        /// used afterwards. Null and non-COM values are ignored, and release errors are swallowed
        /// so cleanup in finally blocks never throws.
        /// </summary>
        private static void Release(object value)
        {
            try
            {
                if (value != null && Marshal.IsComObject(value))
                {
                    Marshal.FinalReleaseComObject(value);
                }
            }
            catch
            {
            }
        }
    }
}

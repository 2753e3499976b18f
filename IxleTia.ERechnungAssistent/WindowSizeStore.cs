using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Fits windows to the screen and remembers the size the user gives each window. Sizes are
    /// kept at 96 DPI in the central store under "settings.window.&lt;profile key&gt;".
    /// </summary>
    internal static class WindowSizeStore
    {
        private const string Category = "window";
        private static readonly ConditionalWeakTable<Form, Registration> registrations = new ConditionalWeakTable<Form, Registration>();

        private sealed class Registration
        {
            internal WindowLayoutProfile Profile;
            internal Action Resized;
            internal bool Shown;
            // The size this class applied last. Only a size that differs from it is stored, so a
            // window that was never resized keeps following its profile.
            internal Size AppliedSize;
        }

        /// <summary>
        /// Gives the form its profile sizes now, and once it is shown fits them to the screen,
        /// restores a stored size, applies ResponsiveLayout and calls shown. resized is called
        /// after every size applied later (a DPI change, ApplyDefaultSize). Both may be null.
        /// </summary>
        internal static void Configure(Form form, WindowLayoutProfile profile, Action shown, Action resized)
        {
            Registration registration = new Registration { Profile = profile, Resized = resized };
            registrations.Add(form, registration);

            // Logical sizes until the window is shown; the form's DPI scaling may still change
            // them when its handle is created.
            form.MinimumSize = profile.MinimumLogicalSize;
            form.Size = profile.PreferredLogicalSize;

            form.Shown += delegate
            {
                ApplySize(form, profile.MinimumLogicalSize, profile.PreferredLogicalSize, ReadStoredSize(profile));
                registration.AppliedSize = form.Size;
                registration.Shown = true;
                ResponsiveLayout.Apply(form);
                if (shown != null) shown();
            };
            ResponsiveLayout.OnDpiChanged(form, delegate
            {
                ApplySize(form, profile.MinimumLogicalSize, profile.PreferredLogicalSize, ReadStoredSize(profile));
                registration.AppliedSize = form.Size;
                ResponsiveLayout.Apply(form);
                if (resized != null) resized();
            });
            // Windows holds every size given in code to MinimumSize; Mono's Form does not, so the
            // same is done here.
            form.SizeChanged += delegate
            {
                Size minimum = form.MinimumSize;
                if (form.WindowState == FormWindowState.Normal && (form.Width < minimum.Width || form.Height < minimum.Height))
                    form.Size = new Size(Math.Max(form.Width, minimum.Width), Math.Max(form.Height, minimum.Height));
            };
            form.ResizeEnd += delegate { Save(form, registration); };
            form.FormClosing += delegate { Save(form, registration); };
        }

        /// <summary>
        /// Forgets every stored window size. Open windows keep their size until ApplyDefaultSize.
        /// </summary>
        internal static void ResetAll()
        {
            foreach (WindowLayoutProfile profile in WindowLayoutProfiles.All)
                ScopedSettingsStore.Set(Category, profile.Key, "", null, SettingsStorageScope.Central);
        }

        /// <summary>
        /// Resizes an open window to the given sizes at 96 DPI, fitted to its screen. Does nothing
        /// for null or a disposed window.
        /// </summary>
        internal static void ApplyDefaultSize(Form form, Size preferredLogicalSize, Size minimumLogicalSize)
        {
            if (form == null || form.IsDisposed) return;
            // A maximized or minimized window would only change its restore size.
            if (form.WindowState != FormWindowState.Normal) form.WindowState = FormWindowState.Normal;
            ApplySize(form, minimumLogicalSize, preferredLogicalSize, Size.Empty);
            Registration registration;
            if (registrations.TryGetValue(form, out registration))
            {
                registration.AppliedSize = form.Size;
                if (registration.Resized != null) registration.Resized();
            }
        }

        private static void ApplySize(Form form, Size minimumLogicalSize, Size preferredLogicalSize, Size storedLogicalSize)
        {
            // Sets the preferred size scaled to the DPI, capped by the working area and centred.
            ResponsiveLayout.FitToWorkingArea(form, false, preferredLogicalSize);
            Rectangle area = Screen.FromControl(form).WorkingArea;
            float scale = Math.Max(1f, ResponsiveLayout.DeviceDpi(form) / 96f);
            // The minimum never exceeds the fitted size, so a small screen does not push the
            // window past it.
            Size minimum = new Size(
                Math.Min(form.Width, (int)Math.Round(minimumLogicalSize.Width * scale)),
                Math.Min(form.Height, (int)Math.Round(minimumLogicalSize.Height * scale)));
            if (!storedLogicalSize.IsEmpty)
            {
                int width = Math.Min(area.Width, Math.Max(minimum.Width, (int)Math.Round(storedLogicalSize.Width * scale)));
                int height = Math.Min(area.Height, Math.Max(minimum.Height, (int)Math.Round(storedLogicalSize.Height * scale)));
                form.Size = new Size(width, height);
                form.Location = new Point(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2);
            }
            form.MinimumSize = minimum;
        }

        private static void Save(Form form, Registration registration)
        {
            if (!registration.Shown || form.WindowState == FormWindowState.Minimized) return;
            Size size = form.WindowState == FormWindowState.Normal ? form.Size : form.RestoreBounds.Size;
            if (size == registration.AppliedSize || size.Width <= 0 || size.Height <= 0) return;
            float scale = Math.Max(1f, ResponsiveLayout.DeviceDpi(form) / 96f);
            string value = ((int)Math.Round(size.Width / scale)).ToString(CultureInfo.InvariantCulture) + "," +
                ((int)Math.Round(size.Height / scale)).ToString(CultureInfo.InvariantCulture);
            ScopedSettingsStore.Set(Category, registration.Profile.Key, value, null, SettingsStorageScope.Central);
            registration.AppliedSize = size;
        }

        /// <summary>
        /// Size.Empty when nothing (or "" after ResetAll) is stored; the window then opens at its
        /// profile size.
        /// </summary>
        private static Size ReadStoredSize(WindowLayoutProfile profile)
        {
            string value = ScopedSettingsStore.Get(Category, profile.Key, "", null, SettingsStorageScope.Central);
            string[] parts = (value ?? "").Split(',');
            int width, height;
            if (parts.Length != 2
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out height)
                || width <= 0 || height <= 0) return Size.Empty;
            return new Size(width, height);
        }
    }
}

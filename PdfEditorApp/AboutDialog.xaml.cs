/*
 * Shows an About window with two tabs: an info tab whose labels switch between Turkish and
 * English, and a licenses tab listing bundled third-party libraries. The constructor builds one
 * list of library records and feeds it to two controls: the summary list binds to the records, and
 * the license list gets their names in the same order. Because both follow that order, the license
 * list's selected index can be used directly as an index into the records. The language radios
 * write the shared AppLanguage.IsTurkish flag, and ApplyAboutLanguage then relabels this window
 * from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Navigation;
using PdfEditorApp.Class;

namespace PdfEditorApp
{
    public partial class AboutDialog : System.Windows.Window
    {
        /// <summary>
        /// Built once in the constructor and never changed afterwards, so its order stays the same
        /// as the names added to LicenseLibraryList.
        /// </summary>
        private readonly List<LibraryInfo> _libraries;

        public AboutDialog()
        {
            InitializeComponent();
            // The list must exist before anything reads it, because the selection handler indexes
            // _libraries as soon as SelectedIndex is set below.
            _libraries = BuildLibraryList();
            LibrarySummaryList.ItemsSource = _libraries;
            // Names are added in list order, so list position i holds _libraries[i]; the selection
            // handler depends on this.
            foreach (var lib in _libraries)
                LicenseLibraryList.Items.Add(lib.Name);
            LicenseLibraryList.SelectedIndex = 0;

            // Checking a radio here can raise AboutLang_Changed before the window has loaded; that
            // handler's IsLoaded guard ignores it, so the labels are applied explicitly on the
            // next step.
            if (AppLanguage.IsTurkish)
                LangTR.IsChecked = true;
            else
                LangEN.IsChecked = true;

            ApplyAboutLanguage();
        }

        /// <summary>
        /// Entry order sets the display order in both lists and the index used by the selection
        /// handler. Each Url must be an absolute URI, because the selection handler passes it to
        /// new Uri. The descriptions and license texts are not passed through AppLanguage.L, so
        /// they stay in English in both languages.
        /// </summary>
        private List<LibraryInfo> BuildLibraryList() => new() {
            new LibraryInfo {
                Name = "FreeType",
                Description = "Font rendering and glyph rasterization",
                LicenseType = "FreeType License",
                Url = "https://freetype.org/",
                LicenseText = "Copyright (C) 1996-2024 David Turner, Robert Wilhelm, and Werner Lemberg.\n\nThis software is provided 'as-is', without any express or implied warranty. The authors grant the right to use, copy, modify, distribute, and sell this software and its documentation for any purpose under the FreeType License.\n\nRedistribution in binary form must include an acknowledgment in the documentation that the software is based in part on the work of the FreeType Team.\n\nSee https://freetype.org/license.html for the full license text."
            },
            new LibraryInfo {
                Name = "HarfBuzz",
                Description = "Text shaping engine for complex scripts",
                LicenseType = "Old MIT License",
                Url = "https://harfbuzz.github.io/",
                LicenseText = "Copyright (c) 2010-2022 Google, Inc.\nCopyright (c) 2015-2020 Ebrahim Byagowi\nCopyright (c) 2019,2020 Facebook, Inc.\nCopyright (c) 2012,2015 Mozilla Foundation\nCopyright (c) 2005,2006,2020-2023 Behdad Esfahbod\nCopyright (c) 2004,2007-2010,2013,2021-2023 Red Hat, Inc.\n\nPermission is hereby granted, without written agreement and without license or royalty fees, to use, copy, modify, and distribute this software and its documentation for any purpose, provided that the above copyright notice and the following two paragraphs appear in all copies of this software.\n\nIN NO EVENT SHALL THE COPYRIGHT HOLDER BE LIABLE TO ANY PARTY FOR DIRECT, INDIRECT, SPECIAL, INCIDENTAL, OR CONSEQUENTIAL DAMAGES ARISING OUT OF THE USE OF THIS SOFTWARE AND ITS DOCUMENTATION, EVEN IF THE COPYRIGHT HOLDER HAS BEEN ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.\n\nTHE COPYRIGHT HOLDER SPECIFICALLY DISCLAIMS ANY WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE. THE SOFTWARE PROVIDED HEREUNDER IS ON AN \"AS IS\" BASIS, AND THE COPYRIGHT HOLDER HAS NO OBLIGATION TO PROVIDE MAINTENANCE, SUPPORT, UPDATES, ENHANCEMENTS, OR MODIFICATIONS."
            },
            new LibraryInfo {
                Name = "libjpeg-turbo",
                Description = "JPEG image compression and decompression",
                LicenseType = "BSD License",
                Url = "https://libjpeg-turbo.org/",
                LicenseText = "Copyright (C) 2009-2024 D. R. Commander. All Rights Reserved.\nCopyright (C) 2015 Viktor Szathmary. All Rights Reserved.\n\nRedistribution and use in source and binary forms, with or without modification, are permitted provided that the following conditions are met:\n\n- Redistributions of source code must retain the above copyright notice, this list of conditions and the following disclaimer.\n- Redistributions in binary form must reproduce the above copyright notice, this list of conditions and the following disclaimer in the documentation and/or other materials provided with the distribution.\n- Neither the name of the libjpeg-turbo Project nor the names of its contributors may be used to endorse or promote products derived from this software without specific prior written permission.\n\nTHIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS AND CONTRIBUTORS \"AS IS\", AND ANY EXPRESS OR IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE ARE DISCLAIMED."
            },
            new LibraryInfo {
                Name = "OpenJPEG",
                Description = "JPEG 2000 image codec",
                LicenseType = "BSD License",
                Url = "https://www.openjpeg.org/",
                LicenseText = "Copyright (c) 2002-2014, Universite catholique de Louvain (UCL), Belgium\nCopyright (c) 2002-2014, Professor Benoit Macq\nCopyright (c) 2003-2014, Antonin Descampe\nCopyright (c) 2003-2009, Francois-Olivier Devaux\nCopyright (c) 2005, Herve Drolon, FreeImage Team\n\nAll rights reserved.\n\nRedistribution and use in source and binary forms, with or without modification, are permitted provided that the following conditions are met:\n\n1. Redistributions of source code must retain the above copyright notice, this list of conditions and the following disclaimer.\n2. Redistributions in binary form must reproduce the above copyright notice, this list of conditions and the following disclaimer in the documentation and/or other materials provided with the distribution.\n\nTHIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS AND CONTRIBUTORS \"AS IS\" AND ANY EXPRESS OR IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE ARE DISCLAIMED."
            },
            new LibraryInfo {
                Name = "zlib",
                Description = "Data compression library",
                LicenseType = "zlib License",
                Url = "https://zlib.net/",
                LicenseText = "Copyright (C) 1995-2022 Jean-loup Gailly and Mark Adler\n\nThis software is provided 'as-is', without any express or implied warranty. In no event will the authors be held liable for any damages arising from the use of this software.\n\nPermission is granted to anyone to use this software for any purpose, including commercial applications, and to alter it and redistribute it freely, subject to the following restrictions:\n\n1. The origin of this software must not be misrepresented; you must not claim that you wrote the original software.\n2. Altered source versions must be plainly marked as such, and must not be misrepresented as being the original software.\n3. This notice may not be removed or altered from any source distribution."
            }
        };

        private void AboutLang_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Skips calls raised while the constructor sets the initial radio state, so the saved
            // language is not rewritten during setup.
            if (!IsLoaded) return;
            // IsChecked is a nullable bool; comparing with true treats null as unchecked, which
            // selects English. The flag is shared application state, so the change outlives this
            // dialog.
            AppLanguage.IsTurkish = LangTR.IsChecked == true;
            ApplyAboutLanguage();
        }

        private void ApplyAboutLanguage()
        {
            // Each call passes the Turkish text first and the English text second; AppLanguage.L
            // picks one based on the current flag.
            Func<string, string, string> L = AppLanguage.L;
            Title = L("Hakkında - ZalsaRix", "About - ZalsaRix");
            VersionText.Text = L("Sürüm 0.2.0-alpha", "Version 0.2.0-alpha");
            AppDescription.Text = L("GPU hızlandırmalı PDF görüntüleyici", "GPU accelerated PDF viewer");
            TabInfo.Content = L("Bilgi", "Info");
            TabLicenses.Content = L("Lisanslar", "Licenses");
            SectionAppInfo.Text = L("UYGULAMA BİLGİLERİ", "APPLICATION INFO");
            LabelRenderEngine.Text = L("Render Motoru", "Render Engine");
            LabelLicense.Text = L("Lisans", "License");
            LabelDeveloper.Text = L("Geliştirici", "Developer");
            LabelSourceCode.Text = L("Kaynak Kod", "Source Code");
            SectionBugReport.Text = L("HATA BİLDİRİMİ", "BUG REPORT");
            BugReportDesc.Text = L("Bir hata buldunuz mu veya öneriniz mi var?", "Found a bug or have a suggestion?");
            SectionLibraries.Text = L("KULLANILAN KÜTÜPHANELER", "LIBRARIES USED");
            LibrariesHint.Text = L("Detaylı lisans bilgileri için 'Lisanslar' sekmesine bakınız.", "See 'Licenses' tab for detailed license information.");
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void Tab_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still building the tree, before both
            // panels exist; the null check skips that early call.
            if (InfoPanel == null || LicensesPanel == null) return;
            // Only two states exist: if the info tab is checked the info panel shows, otherwise
            // the licenses panel shows. Collapsed is used rather than Hidden so the hidden panel
            // takes no layout space.
            var info = TabInfo.IsChecked == true;
            InfoPanel.Visibility = info ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            LicensesPanel.Visibility = info ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        private void LicenseLibraryList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected; the range check returns without
            // touching the detail fields in that case.
            if (LicenseLibraryList.SelectedIndex < 0 || LicenseLibraryList.SelectedIndex >= _libraries.Count)
                return;
            var lib = _libraries[LicenseLibraryList.SelectedIndex];
            LicenseTitle.Text = lib.Name;
            LicenseType.Text = lib.LicenseType;
            LicenseUrlText.Text = lib.Url;
            // The Uri constructor throws on a relative or empty string, so every Url in
            // BuildLibraryList has to be an absolute address.
            LicenseUrlLink.NavigateUri = new Uri(lib.Url);
            LicenseFullText.Text = lib.LicenseText;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute = true lets the operating system open the address with the default
            // handler; with false, Process.Start would try to run the URL as an executable.
            // Setting Handled stops the hyperlink from navigating any further itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }

    /// <summary>
    /// One row of library data shared by the summary list binding and the license detail fields.
    /// </summary>
    public class LibraryInfo
    {
        /// <summary>
        /// Every property defaults to an empty string, so a partly filled record never shows null
        /// in the bound fields.
        /// </summary>
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string LicenseType { get; set; } = "";
        public string Url { get; set; } = "";
        public string LicenseText { get; set; } = "";
    }
}

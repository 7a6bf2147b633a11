namespace AltaLix;

/// <summary>Third-party notices: the libraries inside ZenrilioAI and their licences.</summary>
public sealed class NoticesPage : ContentPage
{
    static readonly (string Name, string Licence, string Notice)[] Libraries =
    [
        (".NET MAUI", "MIT License", "Copyright (c) .NET Foundation and Contributors."),
        ("Markdig", "BSD 2-Clause License", "Copyright (c) 2018-2019, Alexandre Mutel. All rights reserved."),
    ];

    /// <summary>
    /// The full MIT text, shown for every entry whose licence name starts with "MIT".
    /// </summary>
    const string Mit = "Permission is hereby granted, free of charge, to any person obtaining a copy of this software and associated documentation files (the \"Software\"), to deal in the Software without restriction, including without limitation the rights to use, copy, modify, merge, publish, distribute, sublicense, and/or sell copies of the Software, and to permit persons to whom the Software is furnished to do so, subject to the following conditions: The above copyright notice and this permission notice shall be included in all copies or substantial portions of the Software. THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE SOFTWARE.";

    /// <summary>
    /// The full BSD 2-Clause text, the fallback for every licence name that doesn't start with
    /// "MIT".
    /// </summary>
    const string Bsd2 = "Redistribution and use in source and binary forms, with or without modification, are permitted provided that the following conditions are met: 1. Redistributions of source code must retain the above copyright notice, this list of conditions and the following disclaimer. 2. Redistributions in binary form must reproduce the above copyright notice, this list of conditions and the following disclaimer in the documentation and/or other materials provided with the distribution. THIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS AND CONTRIBUTORS \"AS IS\" AND ANY EXPRESS OR IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE ARE DISCLAIMED. IN NO EVENT SHALL THE COPYRIGHT HOLDER OR CONTRIBUTORS BE LIABLE FOR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, OR CONSEQUENTIAL DAMAGES (INCLUDING, BUT NOT LIMITED TO, PROCUREMENT OF SUBSTITUTE GOODS OR SERVICES; LOSS OF USE, DATA, OR PROFITS; OR BUSINESS INTERRUPTION) HOWEVER CAUSED AND ON ANY THEORY OF LIABILITY, WHETHER IN CONTRACT, STRICT LIABILITY, OR TORT (INCLUDING NEGLIGENCE OR OTHERWISE) ARISING IN ANY WAY OUT OF THE USE OF THIS SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.";

    public NoticesPage()
    {
        Title = "Third-party notices";
        Theme.Bg(this, Theme.Page);
        // Gutter padding frames the whole list, and the gap spacing falls between every label,
        // including the three of one library.
        var stack = new VerticalStackLayout { Padding = new Thickness(Theme.Gutter), Spacing = Theme.Gap };
        foreach (var (name, licence, notice) in Libraries)
        {
            // FontFamily null leaves no family set, so the platform's default font applies. The
            // top margin of Theme.Space sets each library apart from the one above it.
            stack.Children.Add(Theme.Fg(new Label { Text = name, FontSize = 17, FontAttributes = FontAttributes.Bold, FontFamily = null, Margin = new Thickness(0, Theme.Space, 0, 0) }, Theme.Text));
            stack.Children.Add(Theme.Fg(new Label { Text = $"{licence}. {notice}", FontSize = 13, FontFamily = null }, Theme.Muted));
            // The prefix test is case-sensitive. "MIT License" matches, while any other name, such
            // as "Apache", falls through to the BSD text.
            stack.Children.Add(Theme.Fg(new Label { Text = licence.StartsWith("MIT") ? Mit : Bsd2, FontSize = 12, FontFamily = null }, Theme.Muted));
        }
        // The licence texts are longer than a screen, so the stack sits inside a ScrollView.
        Content = new ScrollView { Content = stack };
    }
}

using SymposiumAI;

namespace AltaLix
{
    /// <summary>Licence and API key for each AI of the symposium.</summary>
    public sealed class SettingsPage : ContentPage
    {
        // Strings that name the device say which kind of device it is.
        static string Device => DeviceInfo.Platform == DevicePlatform.MacCatalyst ? "Mac" : "iPhone";

        // The licence switches between its taste and its purchased branches, and a page
        // reads it only as it's built, so `Rebuild` builds again when the switch has moved on.
        bool _builtForTaste;

        // The AI and model rows, rebuilt whenever the AIs change while this page is open.
        readonly VerticalStackLayout _ais = new VerticalStackLayout();

        public SettingsPage()
        {
            Title = "Settings";
            Theme.Bg(this, Theme.Page);
            KeyboardInset.Attach(this);
            Build();
        }

        void Build()
        {
            // This is recorded before the branch below reads Licence.Taste, and it is the value
            // that Rebuild compares against.
            _builtForTaste = Licence.Taste;
            // `Build` runs again when the switch moves. The live rows must leave their old parent
            // before they join a new page's Children, or the renderer throws.
            (_ais.Parent as Layout)?.Children.Remove(_ais);
            var stack = new VerticalStackLayout { Padding = new Thickness(Theme.Gutter, Theme.Gap, Theme.Gutter, 28), Spacing = Theme.Gap };
            if (Licence.Taste)
            {
                stack.Children.Add(Heading("Free taste"));
                stack.Children.Add(LicenceViews.TasteSection(this));
            }
            else
            {
                stack.Children.Add(Heading("ZenrilioAI licence"));
                stack.Children.Add(LicenceViews.LicenceSection(this));
            }
            if (!Licence.Taste) AddKeys(stack);    // a taste needs no key, so its page has none to set
            Rest(stack);
            Content = new ScrollView { Content = stack };
        }

        void AddKeys(VerticalStackLayout stack)
        {
            stack.Children.Add(Heading("API keys"));
            stack.Children.Add(Theme.Fg(new Label
            {
                Text = "Each key is kept in this " + Device + "'s Keychain and sent only to its own company, in a request header. ZenrilioAI never shows it again.",
                FontSize = 13, FontFamily = null
            }, Theme.Muted));
            var keys = Theme.Fg(new Label
            {
                Text = "Where to get a key ›", FontSize = 15, FontFamily = null, Padding = new Thickness(0, 4)
            }, Theme.Accent);
            var openKeys = new TapGestureRecognizer();
            openKeys.Tapped += async (_, _) => await Navigation.PushModalAsync(new KeysPage(firstRun: false));
            keys.GestureRecognizers.Add(openKeys);
            SemanticProperties.SetDescription(keys, "Where to get a key");
            stack.Children.Add(keys);
            // Only vendors without More are listed here; the others follow under "More AIs".
            foreach (var v in Engine.Vendors.Where(v => v.More is null)) stack.Children.Add(KeyRow(v));
            // The AIs of the other companies, which join the symposium once they have a key.
            stack.Children.Add(Heading("More AIs"));
            stack.Children.Add(Theme.Fg(new Label
            {
                Text = "Each joins your discussions once you add its key. Usage is billed by its company, not by ZenrilioAI.",
                FontSize = 13, FontFamily = null
            }, Theme.Muted));
            foreach (var v in Engine.MoreVendors) stack.Children.Add(KeyRow(v));
        }

        void Rest(VerticalStackLayout stack)
        {
            stack.Children.Add(Heading("AIs and models"));
            stack.Children.Add(Theme.Fg(new Label
            {
                Text = "Tick who takes part, and pick each one's model. The quick model (for the referee's board) stays the cheapest.",
                FontSize = 13, FontFamily = null
            }, Theme.Muted));
            // The same _ais instance is reused across rebuilds, and ShowAis refills it.
            stack.Children.Add(_ais);
            ShowAis();

            stack.Children.Add(Heading("Your name"));
            var name = new Entry { Text = Engine.UserName, Placeholder = "Your first name" };
            // The name is stored only when the field loses focus, and a null text is stored as "".
            name.Unfocused += (_, _) => Engine.UserName = name.Text ?? "";
            stack.Children.Add(name);
            stack.Children.Add(Theme.Fg(new Label
            {
                Text = "Used from the next new discussion.", FontSize = 13, FontFamily = null
            }, Theme.Muted));

            stack.Children.Add(Heading("About"));
            stack.Children.Add(Theme.Fg(new Label
            {
                Text = "ZenrilioAI, published by DalneVia", FontSize = 15, FontFamily = null
            }, Theme.Text));
            stack.Children.Add(Theme.Fg(new Label
            {
                Text = $"Version {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})",
                FontSize = 13, FontFamily = null
            }, Theme.Muted));
            var notices = Theme.Fg(new Label
            {
                Text = "Third-party notices ›", FontSize = 15, FontFamily = null, Padding = new Thickness(0, 6)
            }, Theme.Accent);
            var openNotices = new TapGestureRecognizer();
            openNotices.Tapped += async (_, _) => await Navigation.PushAsync(new NoticesPage());
            notices.GestureRecognizers.Add(openNotices);
            SemanticProperties.SetDescription(notices, "Third-party notices");
            stack.Children.Add(notices);
        }

        // One row per shown AI: its switch and its model.
        void ShowAis()
        {
            // Clearing first keeps the rows from doubling each time AisChanged fires.
            _ais.Children.Clear();
            foreach (var a in Engine.ShownAgents) _ais.Children.Add(AiRow(a));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The AIs and the licence can both change while this page is open; the AIs also while it
            // was hidden (a key added on the keys sheet), so their rows are drawn afresh.
            ShowAis();
            Engine.AisChanged += ShowAis;
            Licence.Changed += Rebuild;
            // This catches a licence change made while the page was hidden, since the handler is
            // only attached while the page is shown.
            Rebuild();
        }

        void Rebuild()
        {
            // Only a move between taste and purchased rebuilds the page; other licence changes
            // leave it as built.
            if (Licence.Taste != _builtForTaste) Build();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Both handlers are detached here, so a page that is no longer shown does not keep
            // redrawing.
            Engine.AisChanged -= ShowAis;
            Licence.Changed -= Rebuild;
        }

        // Who takes part, and how each is asked. With a subscription an AI is asked on it instead
        // of by the model picker beside it, so choosing one of them puts the other away.
        static View AiRow(Agent a)
        {
            var connector = Engine.Connection(a).Api;
            var pick = new AiPick(a.Name, null, Engine.TakesPart(a));
            pick.Changed += on => Engine.SetTakesPart(a, on);
            var choices = connector.Choices.ToList();
            var picker = new SheetPicker
            {
                Title = "Model",
                ItemsSource = choices.Select(c => c.Name).ToList()
            };
            // FindIndex gives -1 when the stored model is not among the choices, so the picker
            // falls back to the first entry; for example, a stored model missing from a list of
            // three shows index 0. The index is set before the handler below is attached, so
            // showing the page never writes a model.
            picker.SelectedIndex = Math.Max(0, choices.FindIndex(c => c.Id == Engine.ModelOf(a)));
            var tip = Theme.Fg(new Label
                { FontSize = 13, FontFamily = null, Text = choices.ElementAtOrDefault(picker.SelectedIndex)?.Tip ?? "" },
                Theme.Muted);
            picker.SelectedIndexChanged += (_, _) =>
            {
                // A cleared picker has index -1, and ElementAtOrDefault then gives null, so
                // nothing is stored.
                var chosen = choices.ElementAtOrDefault(picker.SelectedIndex);
                if (chosen is not null) { Engine.SetModel(a, chosen.Id); tip.Text = chosen.Tip; }
            };
            tip.Margin = new Thickness(4, 0);
            var row = new VerticalStackLayout { Spacing = 4, Margin = new Thickness(0, 6) };
            row.Children.Add(pick);
            // The second way to ask this AI: on its own company's plan, with no key involved. It
            // stands between the switch and the model, and a switch chooses which of the two
            // each discussion is asked with.
            if (Engine.Connection(a).HasSubscription) row.Children.Add(SubscriptionRow(a, picker, tip));
            // This runs after SubscriptionRow has set the picker's visibility, so with one choice
            // or none the picker stays hidden when the page is built.
            if (choices.Count <= 1) picker.IsVisible = false;
            row.Children.Add(picker);
            row.Children.Add(tip);
            return row;
        }

        static View SubscriptionRow(Agent a, SheetPicker picker, Label tip)
        {
            string plan = $"your {Engine.SubscriptionPlan(a)} plan";
            // The switch starts from the stored choice for this AI's name.
            var on = new Switch { IsToggled = Engine.UsesSubscription(a.Name), VerticalOptions = LayoutOptions.Center };
            Theme.Color(on, Switch.OnColorProperty, Theme.Accent);
            var status = Theme.Fg(new Label { FontSize = 13, FontFamily = null, Margin = new Thickness(4, 0) }, Theme.Muted);
            string modelTip = tip.Text;
            async void Refresh()
            {
                bool onPlan = on.IsToggled;
                if (tip.IsVisible) modelTip = tip.Text;   // the advice of the model picked last
                // The model picker is the key's (hidden with one choice or none), and neither is read
                picker.IsVisible = !onPlan && picker.ItemsSource.Count > 1;
                tip.Text = onPlan ? "" : modelTip;   // now, so no advice about either is shown either
                tip.IsVisible = !onPlan;
                status.IsVisible = onPlan;
                if (!onPlan) return;
                status.Text = "Checking " + plan + "…";
                Theme.Fg(status, Theme.Muted);
                var e = Engine.Connection(a);
                // A known problem is shown at once, without asking whether the AI is signed in.
                if (e.Problem is { } problem)
                {
                    status.Text = problem;
                    Theme.Fg(status, Theme.Error);
                    return;
                }
                bool? signedIn;
                // Any failure of the check is treated as unknown, not as signed out, so it gets
                // the muted "couldn't be told" text rather than an error.
                try { signedIn = await e.SignedInAsync(CancellationToken.None); }
                catch { signedIn = null; }
                (status.Text, var color) = signedIn switch
                {
                    true => (a.Name + " is signed in to " + plan + " and uses the plan's own model. Replies appear when finished.", Theme.Gpt),
                    false => ($"{a.Name} isn't signed in to {plan}. Sign in from Terminal ({
                        (a.Name == Engine.Anthropic.AiName ? "claude auth login" : "codex login")}), then come back.", Theme.Error),
                    null => ($"Whether {a.Name} is signed in to {plan} couldn't be told. Replies appear when finished.", Theme.Muted)
                };
                Theme.Fg(status, color);
            }
            // The choice is stored before Refresh runs, because Refresh reads the connection from
            // Engine again.
            on.Toggled += (_, e) => { Engine.SetUsesSubscription(a, e.Value); Refresh(); };
            // This sets the visibility of the picker and tip from the stored choice while the row
            // is built, and may start a sign-in check at once.
            Refresh();
            var toggle = new HorizontalStackLayout { Spacing = 8, Margin = new Thickness(4, 0) };
            toggle.Children.Add(on);
            toggle.Children.Add(Theme.Fg(new Label
            {
                Text = $"Ask {a.Name} on my {Engine.SubscriptionPlan(a)} plan", FontSize = 15, FontFamily = null,
                VerticalTextAlignment = TextAlignment.Center
            }, Theme.Text));
            var row = new VerticalStackLayout { Spacing = 2 };
            row.Children.Add(toggle);
            row.Children.Add(status);
            return row;
        }

        static Label Heading(string text) => new Label
        {
            Text = text, FontSize = 17, FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 10, 0, 0)
        };

        View KeyRow(Engine.Vendor v)
        {
            var status = new Label { FontSize = 13 };
            var entry = new Entry
            {
                Placeholder = "Paste your " + v.Name + " API key",
                IsPassword = true, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false
            };
            var save = new Button { Text = "Save" };
            var remove = new Button { Text = "Remove", BackgroundColor = Colors.Transparent, BorderWidth = 1 };
            Theme.Color(Theme.Color(remove, Button.TextColorProperty, Theme.Error), Button.BorderColorProperty, Theme.Error);

            void Refresh()
            {
                bool has = Engine.HasKey(v);
                status.Text = has ? "saved" : "not set";
                Theme.Fg(status, has ? Theme.Gpt : Theme.Muted);
                remove.IsVisible = has;
            }
            Refresh();
            // A key added or removed elsewhere (the keys sheet) while this page was hidden shows when it appears again.
            Appearing += (_, _) => Refresh();

            save.Clicked += async (_, _) =>
            {
                // The box is emptied before the check is awaited, so the key does not sit in it
                // while checking, nor after a failure; a rejected key has to be pasted again.
                string key = entry.Text ?? "";
                entry.Text = "";
                status.Text = "checking…";
                Theme.Fg(status, Theme.Muted);
                // A null result means the key was accepted; any other value is a message shown in
                // place of the status.
                string? error = await Engine.AddKeyAsync(v, key);
                if (error is not null)
                {
                    status.Text = error;
                    Theme.Fg(status, Theme.Error);
                    return;
                }
                // The status is read back from Engine rather than assumed from the result.
                Refresh();
            };
            remove.Clicked += async (_, _) =>
            {
                // Cancel returns with the key left in place.
                if (!await DisplayAlertAsync("Remove key",
                        $"Remove the {v.Name} key from this {Device}? {v.AiName} won't be asked until you add one again.",
                        "Remove", "Cancel")) return;
                Engine.RemoveKey(v);
                Refresh();
            };

            var grid = new Grid { ColumnSpacing = 6 };
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.Add(entry, 0, 0);
            grid.Add(save, 1, 0);
            grid.Add(remove, 2, 0);

            var row = new VerticalStackLayout { Spacing = 2 };
            var heading = new HorizontalStackLayout { Spacing = 8 };
            heading.Children.Add(new Label { Text = v.Name + " (" + v.AiName + ")", FontAttributes = FontAttributes.Bold });
            heading.Children.Add(status);
            row.Children.Add(heading);
            // The AIs of the other companies differ only in how they are reached, so their rows say so.
            row.Children.Add(Theme.Fg(new Label
                { Text = v.More?.Note, IsVisible = v.More is not null, FontSize = 13, FontFamily = null }, Theme.Muted));
            row.Children.Add(grid);
            return row;
        }
    }
}

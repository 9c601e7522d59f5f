/*
 * Runs a short five-question English placement quiz and reports a CEFR-style level through a
 * callback supplied as the navigation parameter. Navigating to the page shows the intro panel;
 * starting resets the score and renders questions one at a time as dynamically built option
 * buttons. A click locks further input, marks the answers, waits briefly, then advances or shows
 * the result panel. The level from the score, or a fixed "A2" when skipping, is passed to the
 * callback; going back never invokes it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Prisalin.App.Views.AI.Tutor
{
    // 测水平悬浮卡:导航参数 —— 调用方注入的 OnDone(由调用方决定如何落地评估结果)
    public sealed record TutorAssessmentArgs(Action<string> OnDone);

    // 测水平卡片的页面(← 返回时不修改等级)
    public sealed partial class TutorAssessmentPage : Page
    {
        /// <summary>
        /// Stays null when the navigation parameter is not a TutorAssessmentArgs, in which case
        /// Complete does nothing.
        /// </summary>
        private Action<string>? _onDone;
        /// <summary>
        /// Position in Questions of the question currently on screen; reset to 0 by StartQuiz.
        /// </summary>
        private int _index;
        /// <summary>
        /// Count of correct answers in the current attempt; read by ShowResult and
        /// OnResultStartClick.
        /// </summary>
        private int _score;
        /// <summary>
        /// Set on the first option click so further clicks during the feedback delay are ignored;
        /// cleared when the next question renders.
        /// </summary>
        private bool _locked;

        /// <summary>
        /// Answer is the zero-based index into Options of the correct choice; Sub is an optional
        /// second line that is hidden when null or empty.
        /// </summary>
        private sealed record Question(string Stem, string? Sub, string[] Options, int Answer);

        private static readonly Question[] Questions =
        {
            new("早上见到人，应该说？", null, ["Good morning", "Good night", "See you later"], 0),
            new("选择正确的语法形式", "She ___ to school every day.", ["go", "goes", "going"], 1),
            new("下列哪个是 expensive 的意思？", "expensive", ["便宜的", "昂贵的", "普通的"], 1),
            new("选择语法正确的句子", null, ["I have been to Paris.", "I have go to Paris.", "I am go to Paris."], 0),
            new("选择最得体的回答", "“Would you mind opening the window?”", ["Not at all.", "Yes, I mind not.", "I am the window."], 0),
        };

        public TutorAssessmentPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The callback is only captured here; the page never navigates away after completing.
            if (e.Parameter is TutorAssessmentArgs args) _onDone = args.OnDone;
            ShowIntro();
        }

        /// <summary>
        /// Maps the 0–5 score to a level: 0–1 gives A1, 2–3 gives A2, 4 gives B1, 5 gives B2.
        /// </summary>
        private static string LevelFor(int score) => score switch { >= 2 and < 4 => "A2", 4 => "B1", > 4 => "B2", _ => "A1" };

        /// <summary>
        /// Any level other than A1, A2 or B1 falls through to the upper-intermediate label.
        /// </summary>
        private static string LevelName(string level) => level switch
        {
            "A1" => "入门 Beginner",
            "A2" => "初级 Elementary",
            "B1" => "中级 Intermediate",
            _ => "中高级 Upper-Intermediate",
        };

        private void ShowIntro()
        {
            IntroHost.Visibility = Visibility.Visible;
            QuizHost.Visibility = Visibility.Collapsed;
            ResultHost.Visibility = Visibility.Collapsed;
        }

        private void StartQuiz()
        {
            _index = 0;
            _score = 0;
            IntroHost.Visibility = Visibility.Collapsed;
            QuizHost.Visibility = Visibility.Visible;
            ResultHost.Visibility = Visibility.Collapsed;
            RenderQuestion();
        }

        private void RenderQuestion()
        {
            // Unlocks input for the new set of buttons; without this, the quiz would stall after
            // the first answer.
            _locked = false;
            var q = Questions[_index];
            ProgressLabel.Text = $"第 {_index + 1} / {Questions.Length} 题";
            // Shows how many questions are already done, so the bar reads 0 on the first question
            // and 4 on the last.
            QuizProgress.Value = _index;
            StemLabel.Text = q.Stem;
            SubLabel.Text = q.Sub ?? "";
            SubLabel.Visibility = string.IsNullOrEmpty(q.Sub) ? Visibility.Collapsed : Visibility.Visible;
            // Old buttons are removed so each question shows only its own options.
            OptionsHost.Children.Clear();
            for (var i = 0; i < q.Options.Length; i++)
                OptionsHost.Children.Add(BuildOption(q, i));
        }

        private Button BuildOption(Question q, int index)
        {
            // Labels options by position, e.g. index 1 becomes 'B'.
            var letter = (char)('A' + index);
            var content = new Grid { ColumnSpacing = 12 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var bubble = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = letter.ToString(), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Grid.SetColumn(bubble, 0);
            var text = new TextBlock
            {
                Text = q.Options[index], FontSize = 15.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)),
            };
            Grid.SetColumn(text, 1);
            content.Children.Add(bubble);
            content.Children.Add(text);
            // Tag holds the option index, which OnOptionClick reads back to compare with the
            // answer and to find which buttons to recolour.
            var button = new Button { Content = content, Tag = index, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, MinHeight = 56, Padding = new Thickness(14, 8, 14, 8), CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1.4), BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0x24, 0xFF, 0xFF, 0xFF)), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0x10, 0xFF, 0xFF, 0xFF)) };
            button.Click += OnOptionClick;
            return button;
        }

        private async void OnOptionClick(object sender, RoutedEventArgs e)
        {
            // Rejects repeat clicks while locked, and any sender that is not an option button
            // carrying an int Tag.
            if (_locked || sender is not Button b || b.Tag is not int chosen) return;
            _locked = true;
            var q = Questions[_index];
            if (chosen == q.Answer) _score++;
            foreach (var child in OptionsHost.Children)
            {
                // Walks every option so the correct one is highlighted even when the pick was
                // wrong; the chosen button gets the second style only if it is not the answer.
                if (child is not Button opt || opt.Tag is not int i) continue;
                if (i == q.Answer)
                {
                    opt.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x25, 0xD3, 0x66));
                    opt.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0x26, 0x25, 0xD3, 0x66));
                }
                else if (i == chosen)
                {
                    opt.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xFF, 0x45, 0x3A));
                    opt.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0x1F, 0xFF, 0x45, 0x3A));
                }
            }
            // Leaves the feedback visible before moving on; _locked keeps clicks during this pause
            // from scoring twice.
            await Task.Delay(750);
            // For example, with _index at 4 on the last of five questions, 5 is not less than 5,
            // so the result is shown.
            if (_index + 1 < Questions.Length)
            {
                _index++;
                RenderQuestion();
            }
            else
            {
                ShowResult();
            }
        }

        private void ShowResult()
        {
            // For example, 3 correct answers give "A2", shown as the elementary label.
            var level = LevelFor(_score);
            LevelLabel.Text = level;
            LevelNameLabel.Text = LevelName(level);
            ScoreLabel.Text = $"答对 {_score} / {Questions.Length} 题";
            IntroHost.Visibility = Visibility.Collapsed;
            QuizHost.Visibility = Visibility.Collapsed;
            ResultHost.Visibility = Visibility.Visible;
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            // Leaves without calling the callback, so the caller's level stays as it was.
            if (Frame?.CanGoBack == true) Frame.GoBack();
        }

        private void OnStartClick(object sender, RoutedEventArgs e) => StartQuiz();

        /// <summary>
        /// Skipping reports a fixed "A2" without running the quiz.
        /// </summary>
        private void OnSkipClick(object sender, RoutedEventArgs e) => Complete("A2");

        /// <summary>
        /// Recomputes the level from the score of the finished attempt.
        /// </summary>
        private void OnResultStartClick(object sender, RoutedEventArgs e) => Complete(LevelFor(_score));

        /// <summary>
        /// Returns to the intro only; the score and index are reset when the quiz is started again.
        /// </summary>
        private void OnRetakeClick(object sender, RoutedEventArgs e) => ShowIntro();

        private void Complete(string level)
        {
            // Exceptions from the caller's callback are logged to the console and swallowed so the
            // page keeps running.
            try { _onDone?.Invoke(level); } catch (Exception ex) { Console.WriteLine($"[TutorAssessmentPage] complete error: {ex}"); }
        }
    }
}

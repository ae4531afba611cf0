/*
 * Checks that CoverSaveSizeDialog lists cover options from largest to smallest and labels each one
 * as width × height plus source. It also checks that the largest is preselected and that
 * SelectedOption follows the row the user selects.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElvoNo.Tests
{
    public class CoverSaveSizeDialogTests
    {
        [Fact]
        public void OptionsAreListedLargestFirstWithTheLargestSelectedAndTheSelectionFollowed()
        {
            AppFiles.Reset();
            var small = new CoverImageOption { Source = "Spotify", Url = "https://img.test/300.jpg", Width = 300, Height = 300 };
            var large = new CoverImageOption { Source = "Apple Music", Url = "https://img.test/3000.jpg", Width = 3000, Height = 3000 };
            var middle = new CoverImageOption { Source = "MusicLink", Url = "https://img.test/640.jpg", Width = 640, Height = 640 };
            // The options are passed out of size order so that the sorting is exercised.
            using (var dialog = new CoverSaveSizeDialog(new[] { small, large, middle }))
            {
                dialog.Show();
                var list = Ui.All(dialog).OfType<ListBox>().Single();
                Assert.Equal(new object[] { large, middle, small }, list.Items.Cast<object>().ToArray());
                Assert.Equal("3000 × 3000 px  –  Apple Music", list.Items[0].ToString());
                Assert.Same(large, dialog.SelectedOption);
                // Selecting the last row switches SelectedOption to the 300 px option.
                list.SelectedIndex = 2;
                Assert.Same(small, dialog.SelectedOption);
            }
        }
    }
}

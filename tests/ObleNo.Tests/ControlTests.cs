/*
 * The selectors tell the window of a player's pick only: not of a silent sync, nor of a click on
 * what is already picked.
 */
using System.Windows.Forms;
using VelroNo.Ui;
using Xunit;
using static ObleNo.Tests.Parts;

namespace ObleNo.Tests
{
    public sealed class ControlTests
    {
        [Fact]
        public void SegmentedControlRaisesSelectionChangedForAPickOnly()
        {
            using (var seg = new SegmentedControl { Items = new[] { "High", "Low" }, Width = 200, Height = 30 })
            {
                int raised = 0;
                seg.SelectionChanged += delegate { raised++; };
                seg.SetSelectedSilently(0);
                Click(seg, 150);
                Click(seg, 150);
                Assert.Equal(1, seg.SelectedIndex);
                Assert.Equal(1, raised);
            }
        }

        [Fact]
        public void SurgeSelectRaisesSelectionChangedForAPickOnly()
        {
            using (var select = new SurgeSelect { Items = new[] { "800 x 600", "1024 x 768", "1280 x 720" }, Width = 150, Height = 30 })
            {
                int raised = 0;
                select.SelectionChanged += delegate { raised++; };
                select.SetSelectedSilently(1);
                Pick(select, 2);
                Pick(select, 2);
                Assert.Equal(2, select.SelectedIndex);
                Assert.Equal(1, raised);
            }
        }
    }
}

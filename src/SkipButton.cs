/*
 * Round button with Selectable off and no tab stop, so pressing it never leaves keyboard focus
 * behind.
 */
using System.Windows.Forms;

namespace PdfPrint
{
    /// <summary>
    /// ‘이 쪽 빼기’ 버튼 — 누른 뒤 포커스가 남아 Space로 다시 토글되지 않게
    /// 누름으로 포커스가 잡히지 않게 합니다.
    /// </summary>
    class SkipButton : RoundButton
    {
        public SkipButton()
        {
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }
    }
}

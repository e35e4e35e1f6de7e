/*
 * Navigation button that clicking never focuses, because the Selectable style is off.
 */
using System.Windows.Forms;

namespace PdfPrint
{
    /// <summary>
    /// 내비 ◀ ▶ 버튼 — 눌러도 포커스를 가져가지 않습니다.
    /// </summary>
    class NavButton : Button
    {
        public NavButton()
        {
            SetStyle(ControlStyles.Selectable, false);
        }
    }
}

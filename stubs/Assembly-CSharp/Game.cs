// Stand-in for the game's own classes (The Five Ordeals, assembly Assembly-CSharp): only the
// members the plug-in calls, behaving plainly. GlovalSet sits on the object tagged "gloval",
// menulist on the object tagged "Main", CommonMenu on the menu canvas.
using UnityEngine;

// The game's global state: which screen is up, which row is chosen.
public partial class GlovalSet : MonoBehaviour
{
    public int ViewNo;
    public int MenuNum;
    public int MenuPage;
    public int nowMenuButton;

    // The one on the object tagged "gloval".
    public static GlovalSet FromTag()
    {
        return GameObject.FindGameObjectWithTag("gloval").GetComponent<GlovalSet>();
    }
}

// The menu canvas and its commands.
public partial class CommonMenu : MonoBehaviour
{
    public Sprite CheckLineSprite;

    // The credits' leave button: back to the title screen.
    public void CreditLeavButton()
    {
        GlovalSet gs = GlovalSet.FromTag();
        gs.ViewNo = 444;
        gs.MenuNum = 0;
        gs.MenuPage = 0;
    }

    // Runs a menu command: the command is the number of the screen it opens.
    public void onEnterMenuButton(int command)
    {
        GlovalSet gs = GlovalSet.FromTag();
        gs.ViewNo = command;
        gs.MenuNum = 0;
    }

    // Makes the window the screen's active one.
    private void setChangeMainWindow(int window)
    {
        GlovalSet.FromTag().MenuNum = window;
    }

    // Puts the cursor on the window's row, BUTTON_ALL/ButtonM<window>, or on nothing.
    private void setCursolSet(int window)
    {
        Transform row = transform.Find("BUTTON_ALL/ButtonM" + window);
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(row != null ? row.gameObject : null);
    }
}

// The current screen's menu commands.
public partial class menulist : MonoBehaviour
{
    public int CanselButton = -1;

    public int getCanselButton() { return CanselButton; }
}

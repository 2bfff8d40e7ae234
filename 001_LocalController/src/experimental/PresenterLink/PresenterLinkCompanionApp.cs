using System.Web.Script.Serialization;
using System.Windows.Forms;

public class PptState {
    public bool Running;
    public int Current;
    public int Total;
    public string Name = "";
    public string Title = "";
    public string App = "";
}

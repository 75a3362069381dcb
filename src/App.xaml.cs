namespace VBB_Tester
{
    public partial class App
    {
    }
}

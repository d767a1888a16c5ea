namespace NorroRia.Pages;

public partial class DemoPage
{
}

namespace ObbeVan.Controls;

internal sealed class RuleSide(int left, int top, ToolTip tips)
{
    public Control[] Controls => throw new NotImplementedException("The System Configuration screen and its dialogs work");
    public string Kind => throw new NotImplementedException("The System Configuration screen and its dialogs work");
    public string Value => throw new NotImplementedException("The System Configuration screen and its dialogs work");
    public bool HasInput => throw new NotImplementedException("The System Configuration screen and its dialogs work");

    public void Clear() => throw new NotImplementedException("The System Configuration screen and its dialogs work");
}

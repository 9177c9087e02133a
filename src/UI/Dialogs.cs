namespace PulseTM.UI;
public static class Dialogs { public static void Error(string t){} public static void Info(string a,string b){} public static bool Confirm(string a,string b,string c)=>false; public static string? Input(string a,string b,string c)=>null; }
public static class Styles { public static void Load(){} }
public sealed class Logo : FrameworkElement {}

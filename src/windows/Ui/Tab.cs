namespace EvveTec.Ui;

/// <summary>The pages shown in the app's tab bar.</summary>
public enum Tab { Home, Live, Guide, Library, Search, Settings }

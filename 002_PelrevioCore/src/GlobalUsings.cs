// MAUI's implicit usings bring Microsoft.Maui.Controls.Region, which clashes with the app's own enum.
global using Region = Pelrevio.Core.Enums.Region;

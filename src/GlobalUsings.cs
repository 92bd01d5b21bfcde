// Global usings: WPF basics, Serilog, the settings manager, and the
// namespaces a Prism package adds as global usings when ImplicitUsings is on.
global using System.Windows;
global using System.Windows.Controls;
global using Serilog;
global using IDEA.Settings.Manager;
global using Prism;
global using Prism.Commands;
global using Prism.Dialogs;
global using Prism.Ioc;
global using Prism.Modularity;
global using Prism.Mvvm;
global using Prism.Navigation;
global using Prism.Navigation.Regions;

// Placeholder until the window is written: MainViewModel.2.cs and MainViewModel.Actions.cs import
// this namespace. Delete this file once a window type lives here.
namespace FenriTra.App.Views;

/*
 * Lets Shell navigation hand query parameters to this page, which ignores them all.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;

namespace NorroRia.PageModels;

public class FaceLandmarkerPageModel : ObservableObject, IQueryAttributable
{
    public void ApplyQueryAttributes(IDictionary<string, object> query) { }
}

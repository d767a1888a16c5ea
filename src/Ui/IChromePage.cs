/*
 * Lets a page supply an optional nav-bar action view and refuse leaving when back is pressed.
 */
using System.Text.Json;
using NorroRia.Media;
using NorroRia.Storage;
using NorroRia.Services;

namespace NorroRia.Ui;

public interface IChromePage
{
    View? TopAction { get; }            // right side of the nav bar
    Task<bool> BeforeBackAsync();       // false = stay on the page
}

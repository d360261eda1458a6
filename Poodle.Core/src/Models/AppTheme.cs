/*
 * Theme choices for the app, with System as the zero default.
 */
namespace Poodle.Core.Models;

public enum AppTheme
{
    System,
    Light,
    Dark
}

/*
 * Names the two themes; Dark, listed first, is the default zero value.
 */
namespace VectorEdit.App;

public enum AppTheme
{
    Dark,
    Light
}

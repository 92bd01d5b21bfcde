/*
 * Holds a key paired with a regex string. Both setters go through Prism's SetProperty, which
 * raises PropertyChanged only when the new value differs.
 */
using Prism.Mvvm;

namespace IDEA.TestExecutive.App.Models;

public class RegexWrapper : BindableBase
{
    private string _regex;

    public string Regex
    {
        get { return _regex; }
        set { SetProperty(ref _regex, value); }
    }

    private string _key;

    public string Key
    {
        get { return _key; }
        set { SetProperty(ref _key, value); }
    }

    public RegexWrapper()
    {
    }

    public RegexWrapper(string key, string value)
    {
        Key = key;
        Regex = value;
    }
}

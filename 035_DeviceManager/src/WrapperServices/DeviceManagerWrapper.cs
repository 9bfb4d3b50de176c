namespace WrapperServices
{
    // Declare a delegate for wrapping ActionDelegates
    internal delegate string ActionDelegate();
}

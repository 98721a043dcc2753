/*
 * Registers code-page encodings so Shift_JIS resolves, then runs one SendOExecute cycle.
 */
namespace sendo
{
    class SendOMain
    {
        static void Main(string[] args)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            SendOExecute ex = new SendOExecute();
            ex.Execute();
        }
    }
}

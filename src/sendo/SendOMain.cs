namespace sendo
{
    class SendOMain
    {
        static void Main(string[] args)
        {
            SendOExecute ex = new SendOExecute();
            ex.Execute();
        }
    }
}

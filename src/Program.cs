/*
 * Runs a small card-database service with two loops that share one file path. A background task
 * serves HTTP on port 9835, returning the file's text or replacing it with a PUT body. The main
 * loop polls the same file every delay interval and reads the stored SongTime stamp. Once a day
 * has passed since that stamp, it resets the stamp and e-mails a reminder to the current profile's
 * address. Positional arguments supply the path, delay, sender and SMTP login, and the console
 * prompts for any login that is missing.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace LemonClient_CLI
{
    class Program
    {
        static async Task Main(string[] args)
        {
            string FILENAME = "data.ldb";
            int delay = 30000;
            // The host and port come from SMTP_HOST and SMTP_PORT. The port falls back to 25, and
            // Convert.ToInt32 throws at startup if SMTP_PORT is not numeric.
            SmtpClient Mailserver = new SmtpClient(Environment.GetEnvironmentVariable("SMTP_HOST") ?? "smtp.gmail.com", Convert.ToInt32(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "25"));
            MailMessage NewMail = new MailMessage(); // Message doesn't matter; well just copy it.

            // Arguments are positional: path, delay in milliseconds, sender address, user,
            // password. Credentials are set only when all five are given, so a fourth argument
            // alone is ignored.
            if (args.Length != 0)
            {
                FILENAME = args[0]; // Database path.

                if (args.Length > 1)
                {
                    delay = Convert.ToInt32(args[1]);

                    if (args.Length > 2)
                    {
                        NewMail.From = new MailAddress(args[2]);

                        if (args.Length > 4)
                        {
                            Mailserver.Credentials = new NetworkCredential(args[3], args[4]);
                        }
                    }
                }
            }
            
            // Without a sender address, the loop prompts until MailAddress accepts the typed user
            // name. An invalid address throws, so the prompt repeats.
            if (NewMail.From == null)
            {
                while (true)
                {
                    Console.WriteLine("Enter your email address and password.");
                    Console.WriteLine("Make sure to allow lower securited apps.\n");
                    Console.Write("E-mail address: ");
                    try
                    {
                        // C# evaluates arguments left to right, so the first line typed is the
                        // user name and the second is the password.
                        NetworkCredential Credential = new NetworkCredential(Console.ReadLine(), Console.ReadLine());
                        NewMail.From = new MailAddress(Credential.UserName);
                        Mailserver.Credentials = Credential;
                        break;
                    }
                    catch { Console.WriteLine("\nInvalid email address!"); }
                }
            }

            // The listener runs on a thread-pool task that is never awaited. The mail loop below
            // therefore keeps running while requests are served.
            Task HTTP = Task.Run(() =>
            {
                HttpListener Lemon = new HttpListener();
                Console.WriteLine("Lemon HTTP Client Server activated!");
                Console.WriteLine("Version 1.1.0");
                Console.WriteLine("203.0.113.60: Client address\n");

                // The wildcard host accepts requests addressed to any host name on port 9835.
                Lemon.Prefixes.Add("http://*:9835/");
                Lemon.Start();

                while (true)
                {
                    // GetContext blocks, so requests are handled strictly one after another.
                    HttpListenerContext Context = Lemon.GetContext();
                    HttpListenerResponse Response = Context.Response;
                    try
                    {
                        Stream Output = Response.OutputStream;
                        bool Failed = false;
                        byte[] Buffer;

                        Console.WriteLine("{0}\n{1}\n{2}\n{3}\n", Context.Request.UserHostAddress, Context.Request.RawUrl, Context.Request.HttpMethod, Context.Request.UserHostName);

                        // When the file is missing, every route gets the text "null", and a PUT
                        // cannot create the file.
                        if (File.Exists(FILENAME))
                        {
                            string Database = File.ReadAllText(FILENAME);
                            // RawUrl must equal "/Cards" exactly, so a query string or trailing
                            // slash falls through to the else branch.
                            if (Context.Request.RawUrl == "/Cards" && Context.Request.HttpMethod == "GET")
                            {
                                Buffer = Encoding.UTF8.GetBytes(Database);
                            }
                            else if (Context.Request.RawUrl == "/Cards" && Context.Request.HttpMethod == "PUT")
                            {
                                Stream Input = Context.Request.InputStream;
                                MemoryStream Copy = new MemoryStream();
                                Input.CopyTo(Copy);
                                byte[] Body = Copy.ToArray();

                                // The PUT body replaces the whole file. The response then echoes
                                // the file as reread from disk.
                                File.WriteAllText(FILENAME, Encoding.UTF8.GetString(Body));
                                Buffer = Encoding.UTF8.GetBytes(File.ReadAllText(FILENAME));
                            }
                            else { Buffer = Encoding.UTF8.GetBytes(Database);  Failed = true; }
                        }
                        else
                        {
                            Buffer = Encoding.UTF8.GetBytes("null");
                        }

                        if (Failed == false)
                        {
                            Console.WriteLine(Encoding.UTF8.GetString(Buffer) + '\n');
                        }

                        Output.Write(Buffer, 0, Buffer.Length);
                        // Closing the output stream completes and sends the response.
                        Output.Close();
                    }
                    catch { Response.StatusCode = 500; Response.Abort(); } // Client gone or file unreadable: fail this request, keep serving.
                }
            });

            while (true)
            {
                // The current time in milliseconds since the Unix epoch, which matches the unit of
                // the stored SongTime.
                long Now = (long)DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
                long Time = Now;

                if (File.Exists(FILENAME))
                {
                    try
                    {
                        string SongTime = new DatabaseManager(FILENAME).GetStringValue("Features", "SongTime");
                        if (SongTime == "")
                            Console.WriteLine("Database does not exist!");

                        // If SongTime is empty or not numeric, this throws and Time keeps the full
                        // epoch value. That value is far above one day, so the reset below runs.
                        Time -= Convert.ToInt64(SongTime);
                    }
                    catch
                    {
                        Console.WriteLine("Database error. Make sure to have an update after a day!\n"); // If set the time to zero, we'll pause the app for a long time, so still keep the time as is.
                    }

                    // For example, Now 1,700,000,000,000 minus SongTime 1,699,900,000,000 gives
                    // 100,000,000. That is at least 86,400,000, so an e-mail is sent.
                    if (Time >= 86400000) // Daily card reset (1 day)
                    {
                        try
                        {
                            // The stamp is written before sending, so a failed send is not retried
                            // until another day passes.
                            new DatabaseManager(FILENAME).UpdateValue("Features", "SongTime", Now.ToString());
                            // NewMail is reused every day, so earlier recipients must be removed.
                            NewMail.To.Clear();
                            NewMail.To.Add(new MailAddress(new DatabaseManager(FILENAME).GetProfileEmail()));
                            NewMail.Subject = "Já está na hora do Memóriado de hoje, " + new DatabaseManager(FILENAME).GetCurrentProfile() + '!';
                            NewMail.Body = "Oiê, " + new DatabaseManager(FILENAME).GetCurrentProfile() + "!\nJá está na hora do Memóriado de hoje!\nVolte ao desafio já e bata seu recorde!\n\nAté mais!";

                            Console.WriteLine("Sent e-mail to " + new DatabaseManager(FILENAME).GetProfileEmail());
                            Mailserver.Send(NewMail);
                        }
                        catch { Console.WriteLine("Profile doesn't exist in the database or profile's email is invalid!\n"); }
                    }
                }
                else
                    Console.WriteLine("Database does not exist!\n");

                // The default delay of 30,000 ms makes the check run twice a minute.
                await Task.Delay(delay);
            }
        }
    }
}

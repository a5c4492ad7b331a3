// The phone stand-in on the console (see Phone.cs): one command a line on standard input.
using PhoneStub;

var phone = new Phone();
phone.Start();
string line;
while (!phone.HasQuit && (line = Console.ReadLine()) != null)
{
    phone.Command(line);
}

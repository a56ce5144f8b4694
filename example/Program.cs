// Prints a certificate request: dotnet run --project example -- <subject DN> <PIN> <container>
System.Console.WriteLine(CRgenerator.CryptoCR.CreateRequest(args[0], args[1], args[2]));

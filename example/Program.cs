/*
 * Reads a job name and its arguments from the command line, runs the matching Agency2Accounting
 * job, and prints each returned message as one tab-separated line of result type, fiche number,
 * description and text.
 */
using System;
using System.Collections.Generic;
using JallaVo;

namespace Example
{
    // The host program's part: calls one job with the arguments given and prints its messages.
    // Example.exe <BuyingInt|BuyingBack|SellingInt|SellingBack> <agency connection string>
    //             <invoice date> <invoice no> <hotel or operator> [TransferCost 0/1, or onlyTransfer true/false]
    static class Program
    {
        static int Main(string[] args)
        {
            // Fewer than five arguments, like an unknown job name below, end the program with exit
            // code 2 before any job runs.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: Example.exe <BuyingInt|BuyingBack|SellingInt|SellingBack> <agency connection string> <invoice date> <invoice no> <hotel or operator> [TransferCost 0/1, or onlyTransfer true/false]");
                return 2;
            }
            // The date is parsed with the current culture, and text it cannot read throws
            // FormatException, which nothing here catches.
            DateTime invoiceDate = DateTime.Parse(args[2]);
            string option = args.Length > 5 ? args[5] : null;
            List<ResultMessage> messages;
            switch (args[0])
            {
                // A missing sixth argument counts as 0 here and as false for SellingInt and
                // SellingBack. int.Parse and bool.Parse throw on other text, e.g. "yes".
                case "BuyingInt": messages = Agency2Accounting.BuyingInt(args[1], invoiceDate, args[3], args[4], option == null ? 0 : int.Parse(option)); break;
                case "BuyingBack": messages = Agency2Accounting.BuyingBack(args[1], invoiceDate, args[3], args[4]); break;
                case "SellingInt": messages = Agency2Accounting.SellingInt(args[1], invoiceDate, args[3], args[4], option != null && bool.Parse(option)); break;
                case "SellingBack": messages = Agency2Accounting.SellingBack(args[1], invoiceDate, args[3], args[4], option != null && bool.Parse(option)); break;
                default: Console.Error.WriteLine("unknown job " + args[0]); return 2;
            }
            foreach (ResultMessage message in messages)
            {
                Console.WriteLine(message.resType + "\t" + message.ficheNo + "\t" + message.resDescription + "\t" + message.message);
            }
            // Exit code 0 only means a job returned; failures reported inside the messages do not
            // change it.
            return 0;
        }
    }
}

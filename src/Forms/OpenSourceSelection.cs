/*
 * A choice between two sources for opening data: a file or the database.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using PasscodeGen.Constants;
using PasscodeGen.Models;
using PasscodeGen.Services;

namespace PasscodeGen.Forms
{
    public enum OpenSourceSelection
    {
        File,
        Database
    }
}

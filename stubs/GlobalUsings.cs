// Usings every stand-in assumes (WPF projects leave System.IO out of the implicit usings).
global using System.IO;

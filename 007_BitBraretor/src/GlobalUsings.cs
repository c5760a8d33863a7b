global using System.Drawing;

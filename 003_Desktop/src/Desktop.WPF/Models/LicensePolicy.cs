namespace CalneFen.Desktop.Models;

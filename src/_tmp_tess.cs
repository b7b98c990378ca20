namespace Tesseract { }

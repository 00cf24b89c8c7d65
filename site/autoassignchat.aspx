<%@ Page Language="C#" AutoEventWireup="true" Inherits="autoassignchat" %>

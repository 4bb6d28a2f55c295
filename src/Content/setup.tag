#setup.language="en"
#setup.done="0"
